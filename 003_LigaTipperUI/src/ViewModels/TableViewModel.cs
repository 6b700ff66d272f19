/*
 * Builds a league table for display from team statistics fetched through TeamRepository. LoadAsync
 * picks the overall, home or away query, sorts the teams with keys for that table type, numbers
 * them and fills Rows with TeamRow items. The private helpers pick the points and goal columns for
 * the type, decide ties and choose a background by position. In the overall table tied teams share
 * a position number, while home and away tables number every row.
 */
using System.Collections.ObjectModel;
using LigaTipper.Infrastructure.Repositories;
using LigaTipper.Domain.Entities;
using System.Windows.Media;

namespace LigaTipper.UI.ViewModels;

public class TableViewModel
{
    private readonly TeamRepository _repo;

    public class TeamRow
    {
        public int Position { get; set; }
        public string Platz { get; set; } = string.Empty;
        public string Mannschaft { get; set; } = string.Empty;
        public int Punkte { get; set; }
        public int Spiele { get; set; }
        public int Gew { get; set; }
        public int Unent { get; set; }
        public int Verl { get; set; }
        public int Tp { get; set; }
        public int Tm { get; set; }
        public int Differenz { get; set; }
        public Brush Background { get; set; } = Brushes.White;
    }

    public enum TableType { Overall, Home, Away }

    public ObservableCollection<TeamRow> Rows { get; } = new ObservableCollection<TeamRow>();

    public TableViewModel(TeamRepository repo)
    {
        _repo = repo;
    }

    public async Task LoadAsync(TableType tableType)
    {
        // Each load rebuilds the table from scratch, so switching the table type never mixes rows
        // from different tables. The rows are cleared after the await, so a load that was
        // started earlier cannot append to them.
        var teams = tableType switch
        {
            TableType.Overall => await _repo.GetTeamsOverallAsync(),
            TableType.Home => await _repo.GetTeamsHomeAsync(),
            _ => await _repo.GetTeamsAwayAsync()
        };
        Rows.Clear();

        // Missing values count as 0, and the team name is the last ascending key, so teams level
        // on every numeric key still come out in a fixed order. Every table type breaks ties on
        // the same Diff value.
        List<TeamStatistic> sorted = tableType switch
        {
            TableType.Home => teams.OrderByDescending(team => team.HPunkte ?? 0)
                                    .ThenByDescending(team => team.Diff ?? 0)
                                    .ThenByDescending(team => team.Heimtore ?? 0)
                                    .ThenBy(team => team.Mannschaftsname ?? string.Empty)
                                    .ToList(),
            TableType.Away => teams.OrderByDescending(team => team.APunkte ?? 0)
                                    .ThenByDescending(team => team.Diff ?? 0)
                                    .ThenByDescending(team => team.Auswärtstore ?? 0)
                                    .ThenBy(team => team.Mannschaftsname ?? string.Empty)
                                    .ToList(),
            _ => teams.OrderByDescending(team => team.Punkte ?? 0)
                      .ThenByDescending(team => team.Diff ?? 0)
                      .ThenByDescending(team => team.Heimtore ?? 0)
                      .ThenByDescending(team => team.Auswärtstore ?? 0)
                      .ThenBy(team => team.Mannschaftsname ?? string.Empty)
                      .ToList()
        };

        // itemCounter is the 1-based row number; position can stay behind it while teams are tied.
        int itemCounter = 0;
        int position = 0;
        TeamStatistic? previous = null;

        foreach (var t in sorted)
        {
            itemCounter++;

            // In the overall table, only assign a new position number if this team does not share
            // the same standing (points + differential + goals) as the previous one. Teams with
            // identical records share the same position number. Home and away tables number every row.
            if (tableType == TableType.Overall && (previous == null || !HasSameStanding(previous, t, tableType)))
            {
                // Example: A and B both have 50 points, difference 20 and the same goals, and C
                // has 48. A gets 1, B keeps 1, and C gets 3 because itemCounter has reached 3.
                position = itemCounter;
            }
            else if (tableType != TableType.Overall)
            {
                position = itemCounter;
            }

            int win = t.Sieg ?? 0;
            int draw = t.Unent ?? 0;
            int loss = t.Verloren ?? 0;

            // Games played is the sum of wins, draws and losses, e.g. 10 + 5 + 3 = 18; Differenz
            // is copied from Diff rather than computed from Tp and Tm.
            Rows.Add(new TeamRow
            {
                Position = position,
                Platz = $"{position}.",
                Mannschaft = t.Mannschaftsname ?? string.Empty,
                Punkte = GetPoints(t, tableType),
                Spiele = win + draw + loss,
                Gew = win,
                Unent = draw,
                Verl = loss,
                Tp = GetGoalsFor(t, tableType),
                Tm = GetGoalsAgainst(t, tableType),
                Differenz = t.Diff ?? 0,
                Background = GetBrushForPosition(position)
            });

            // Only the previous team is compared; this finds every tie because the overall sort
            // places teams that are equal on points, Diff, Heimtore and Auswärtstore next to each
            // other.
            previous = t;
        }
    }

    private static int GetPoints(TeamStatistic team, TableType tableType)
    {
        return tableType switch
        {
            TableType.Home => team.HPunkte ?? 0,
            TableType.Away => team.APunkte ?? 0,
            _ => team.Punkte ?? 0
        };
    }

    /// <summary>
    /// Away tables count Auswärtstore as goals for and the other tables count Heimtore;
    /// GetGoalsAgainst uses the opposite field.
    /// </summary>
    private static int GetGoalsFor(TeamStatistic team, TableType tableType)
    {
        return tableType == TableType.Away ? team.Auswärtstore ?? 0 : team.Heimtore ?? 0;
    }

    private static int GetGoalsAgainst(TeamStatistic team, TableType tableType)
    {
        return tableType == TableType.Away ? team.Heimtore ?? 0 : team.Auswärtstore ?? 0;
    }

    /// <summary>
    /// The team name is not compared, so teams that differ only in name count as tied.
    /// </summary>
    private static bool HasSameStanding(TeamStatistic first, TeamStatistic second, TableType tableType)
    {
        return GetPoints(first, tableType) == GetPoints(second, tableType)
            && (first.Diff ?? 0) == (second.Diff ?? 0)
            && GetGoalsFor(first, tableType) == GetGoalsFor(second, tableType)
            && GetGoalsAgainst(first, tableType) == GetGoalsAgainst(second, tableType);
    }

    /// <summary>
    /// Positions 1–4, 5–6, 7, 16, and 17 upward each get their own color, while 8–15 stay white.
    /// Because tied teams share a position, two teams tied at 4 both get the first color. A new
    /// brush is built on each call.
    /// </summary>
    private static Brush GetBrushForPosition(int position)
    {
        if (position <= 4)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0E4BC"));
        if (position == 5 || position == 6)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFC0"));
        if (position == 7)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEBCD"));
        if (position == 16)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC0CB"));
        if (position >= 17)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEA2AD"));
        return Brushes.White;
    }
}
