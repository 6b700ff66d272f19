/*
 * Builds every statistic shown for the tipping league from one in-memory snapshot. LoadAsync reads
 * the scoring settings, all matches, and all tips that name both a player and a match, caches them
 * in _matches and _tips, and then fills the bound collections through the private Build methods.
 * Most figures count only matches whose home and away goals are both set, and take a tendency as
 * the sign of home minus away goals. Changing the selected player or team mode rebuilds only the
 * per-player tables, while SelectScoringPoint reads rows made by BuildOverview, so it needs a
 * finished load first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using LigaTipper.UI.Services;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace LigaTipper.UI.ViewModels;

/// <summary>
/// Verwaltet Statistikdaten für Diagramme und Kennzahlen.
/// </summary>
public partial class StatisticViewModel(
    AppDbContext db,
    IPlayerRepository playersRepository) : ObservableObject
{
    private readonly AppDbContext _db = db;
    private readonly IPlayerRepository _playersRepository = playersRepository;
    /// <summary>
    /// Snapshot of all matches, replaced on each LoadAsync and read by every Build method; nothing
    /// here writes to the database.
    /// </summary>
    private List<Match> _matches = [];
    /// <summary>
    /// Snapshot of tips that carry both a player number and a match number; goals and points may
    /// still be null and each Build method filters them itself.
    /// </summary>
    private List<StoredTip> _tips = [];
    /// <summary>
    /// True while LoadAsync syncs the Players options, so that setting IsVisible there does not
    /// write the selection back to the user settings.
    /// </summary>
    private bool _syncingPlayers;

    /// <summary>
    /// Enthält die Kennzahlenübersicht.
    /// </summary>
    public ObservableCollection<OverviewRow> OverviewRows { get; } = [];

    /// <summary>
    /// Enthält die tatsächliche Häufigkeit einzelner Ergebnisse.
    /// </summary>
    public ObservableCollection<ScoreFrequencyRow> ScoreFrequencies { get; } = [];

    /// <summary>
    /// Enthält, wie oft jeder Ligatipper an einem Spieltag die meisten Punkte erzielte.
    /// </summary>
    public ObservableCollection<WinnerLoserRow> DailyWinners { get; } = [];

    /// <summary>
    /// Enthält, wie oft jeder Ligatipper an einem Spieltag die wenigsten Punkte erzielte.
    /// </summary>
    public ObservableCollection<WinnerLoserRow> DailyLosers { get; } = [];

    /// <summary>
    /// Enthält die Trendanzahlen.
    /// </summary>
    public ObservableCollection<TrendRow> Trends { get; } = [];

    /// <summary>
    /// Enthält auswährbare Ligatipper.
    /// </summary>
    public ObservableCollection<PlayerOption> Players { get; } = [];

    /// <summary>
    /// Enthält die Punkte des ausgewählten Ligatippers je Mannschaft.
    /// </summary>
    public ObservableCollection<TeamPointsRow> TeamPoints { get; } = [];

    /// <summary>
    /// Enthält die abgeleitete Tabelle der getippten Ergebnisse.
    /// </summary>
    public ObservableCollection<PredictedTableRow> PredictedTable { get; } = [];

    /// <summary>
    /// Enthält auswählbare Spieltage.
    /// </summary>
    public ObservableCollection<int> Matchdays { get; } = [];

    /// <summary>
    /// Enthält die verfügbaren Punktewerte gemäß der Punktetabelle.
    /// </summary>
    public ObservableCollection<int> AvailableScoringPoints { get; } = [];

    /// <summary>
    /// Enthält die Anzahl der Tipps je Platzierung für den ausgewählten Punktewert.
    /// </summary>
    public ObservableCollection<PointStatisticRow> PointStatistics { get; } = [];

    /// <summary>
    /// Enthält fehlende Tipps je Ligatipper.
    /// </summary>
    public ObservableCollection<MissingTipRow> MissingTipStatistics { get; } = [];

    /// <summary>
    /// Enthält die Trefferquote der Tendenz bei tatsächlichen Heimsiegen.
    /// </summary>
    public ObservableCollection<OutcomeHitRow> HomeWinHitStatistics { get; } =
        [];

    /// <summary>
    /// Enthält die Trefferquote der Tendenz bei tatsächlichen Unentschieden.
    /// </summary>
    public ObservableCollection<OutcomeHitRow> DrawHitStatistics { get; } =
        [];

    /// <summary>
    /// Enthält die Trefferquote der Tendenz bei tatsächlichen Auswärtssiegen.
    /// </summary>
    public ObservableCollection<OutcomeHitRow> AwayWinHitStatistics { get; } =
        [];

    /// <summary>
    /// Enthält die Anzahl der von der Mehrheit abweichenden Tendenztipps.
    /// </summary>
    public ObservableCollection<BoldTipRow> BoldTipStatistics { get; } = [];

    /// <summary>
    /// Enthält die konfigurierten Punktewerte.
    /// </summary>
    public HashSet<int> ScoringPointValues { get; private set; } = [];

    /// <summary>
    /// Setting this runs OnSelectedPlayerIdChanged, which rebuilds TeamPoints and PredictedTable; 0
    /// means no selection and makes BuildPlayerStatistics return early.
    /// </summary>
    [ObservableProperty]
    private int _selectedPlayerId;
    /// <summary>
    /// Compared as a literal string in BuildPlayerStatistics; "Gesamt" counts a team's home and
    /// away games, "Heim" only home games, and "Auswärts" only away games.
    /// </summary>
    [ObservableProperty]
    private string _teamMode = "Gesamt";
    [ObservableProperty]
    private string _chartMetric = "Platzierung";

    /// <summary>
    /// Gibt die bei der Tabellenberechnung berücksichtigten Spielorte wieder.
    /// </summary>
    public string[] TeamModes { get; } = ["Gesamt", "Heim", "Auswärts"];

    /// <summary>
    /// Gibt die im Liniendiagramm darstellbaren Kennzahlen wieder.
    /// </summary>
    public string[] ChartMetrics { get; } = [
        "Platzierung",
        "Punkteschnitt",
        "Gesamtpunktzahl"
    ];

    /// <summary>
    /// Only SelectScoringPoint writes this, after checking the value against
    /// AvailableScoringPoints.
    /// </summary>
    [ObservableProperty]
    private int _selectedPointValue;

    /// <summary>
    /// Generated hook that the toolkit calls after SelectedPlayerId takes a new value; assigning
    /// the same value again does not call it.
    /// </summary>
    partial void OnSelectedPlayerIdChanged(int value)
    {
        BuildPlayerStatistics();
    }

    /// <summary>
    /// Rebuilds the per-team points for the new mode; the predicted table does not depend on the
    /// mode but is rebuilt with it.
    /// </summary>
    partial void OnTeamModeChanged(string value)
    {
        BuildPlayerStatistics();
    }

    /// <summary>
    /// Lädt alle Auswertungen aus der Datenbank.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Only the first settings row is read; with no row, the fallback values below are used.
        var start = await _db.Starts
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);
        // Collected into a set, so equal settings collapse; the fallbacks 5, 3, 2, 2, 2, 1 give
        // the set {5, 3, 2, 1}.
        ScoringPointValues = [
            start?.PktGenau ?? 5,
            start?.PktDaneben ?? 3,
            start?.PktDifferenz ?? 2,
            start?.PktGesamtzahl ?? 2,
            start?.PktHoAtore ?? 2,
            start?.PktTendenz ?? 1
        ];
        // Zero or negative point values are left out and the rest are listed highest first, so the
        // fallbacks show as 5, 3, 2, 1.
        AvailableScoringPoints.Clear();
        foreach (var value in ScoringPointValues
                     .Where(value => value > 0)
                     .OrderByDescending(value => value))
        {
            AvailableScoringPoints.Add(value);
        }

        var players = await _playersRepository.GetAllAsync();
        // Projects database rows into Match objects; all later code works on this list and not on
        // the context.
        _matches = await _db.Spiels
            .AsNoTracking()
            .Select(match => new Match
            {
                MatchId = match.SpielNr,
                MatchdayId = match.SpieltagNr,
                HomeTeam = match.Heimmannschaft,
                AwayTeam = match.Auswärtsmannschaft,
                HomeGoals = match.Heimtore,
                AwayGoals = match.Auswärtstore
            })
            .ToListAsync(ct);
        // Tips missing a player or match number are dropped here, so StoredTip can hold plain ints
        // for both ids.
        _tips = await _db.Tips
            .AsNoTracking()
            .Where(tip => tip.SpielNr.HasValue && tip.MitspielerNr.HasValue)
            .Select(tip => new StoredTip(
                tip.MitspielerNr!.Value,
                tip.SpielNr!.Value,
                tip.Heimtore,
                tip.Auswärtstore,
                tip.Punkte))
            .ToListAsync(ct);

        // Order matters: SelectScoringPoint reads OverviewRows, and BuildHistory further down
        // needs the Players options that are synced first.
        BuildOverview(players);
        BuildMissingTipStatistics(players);
        BuildHomeAwayHitStatistics(players);
        BuildBoldTipStatistics(players);
        BuildMatchdayWinners(players);
        BuildResultStatistics();

        // "*" means that no explicit chart selection was saved, and only the configured tipper is
        // shown; any other value is a comma list of player ids.
        var savedSelection =
            App.UserSettings.SelectedStatisticPlayerIds;
        // A null setting also counts as an explicit selection; it parses to an empty set, so no
        // player is shown in the chart.
        bool useSavedSelection = savedSelection != "*";
        // Entries that are not positive integers become 0 and are dropped, e.g. "3, x,7" gives {3,
        // 7}.
        HashSet<int> savedPlayerIds = (savedSelection ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries |
                        StringSplitOptions.TrimEntries)
            .Select(value => int.TryParse(value, out int id) ? id : 0)
            .Where(id => id > 0)
            .ToHashSet();
        // Players are sorted by name, and the Players collection is moved into this order below.
        var orderedPlayers = players
            .OrderBy(player => player.Name)
            .ToList();
        // A player without an id counts as id 0, here and when options are created.
        var currentPlayerIds = orderedPlayers
            .Select(player => player.Id ?? 0)
            .ToHashSet();
        // The ToList copy allows options to be removed while iterating; they are removed because
        // their player is gone from the repository.
        foreach (var player in Players
                     .Where(player => !currentPlayerIds.Contains(player.Id))
                     .ToList())
        {
            Players.Remove(player);
        }

        // While this flag is set, the IsVisible changes below do not trigger
        // SaveChartPlayerSelection.
        _syncingPlayers = true;
        for (int index = 0; index < orderedPlayers.Count; index++)
        {
            var player = orderedPlayers[index];
            int playerId = player.Id ?? 0;
            // Options are matched by id, so an existing option keeps its series collections and
            // its single PropertyChanged handler across reloads.
            var option = Players.FirstOrDefault(existing =>
                existing.Id == playerId);
            if (option == null)
            {
                option = new PlayerOption { Id = playerId };
                // The handler is attached once, when the option is created. Existing options are
                // reused so handlers do not pile up over repeated loads. Setting IsVisible below
                // fires this handler too, but saves nothing while the options are synced, so a
                // saved "*" stays.
                option.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(PlayerOption.IsVisible) && !_syncingPlayers)
                    {
                        SaveChartPlayerSelection();
                    }
                };
                Players.Add(option);
            }

            // Name, color and highlight are refreshed on every load, even for options reused from
            // an earlier load.
            option.Name = player.Name ?? string.Empty;
            option.Color = player.Color;
            option.IsSelectedTipper = ShouldHighlightSelectedTipper(player.Id);
            // With a saved list, visibility comes from membership in it; with "*", only the
            // configured tipper is visible.
            option.IsVisible = useSavedSelection
                ? savedPlayerIds.Contains(playerId)
                : playerId == App.UserSettings.SelectedTipperId;
            // Moving instead of clearing keeps bound views on the same option objects; after step
            // index, the first index + 1 options are in name order.
            int currentIndex = Players.IndexOf(option);
            if (currentIndex != index)
            {
                Players.Move(currentIndex, index);
            }
        }
        _syncingPlayers = false;

        // Runs after the sync because it fills the series of the Players options, not of the
        // repository players.
        BuildHistory(players);
        // The old selection is kept if that player still exists; otherwise the configured tipper
        // is chosen, then the first option, then 0 for an empty list.
        if (!Players.Any(player => player.Id == SelectedPlayerId))
        {
            SelectedPlayerId = Players
                .FirstOrDefault(player =>
                    player.Id == App.UserSettings.SelectedTipperId)?.Id
                               ?? Players.FirstOrDefault()?.Id
                               ?? 0;
        }

        // Called explicitly because the change hook does not run when SelectedPlayerId keeps its
        // value, and the data were just reloaded.
        BuildPlayerStatistics();
    }

    /// <summary>
    /// Speichert die im Liniendiagramm anzuzeigenden Ligatipper.
    /// </summary>
    private void SaveChartPlayerSelection()
    {
        // Stores the visible ids joined by commas, e.g. "3,7"; with nothing visible it stores an
        // empty string, which later reads as an empty explicit selection.
        App.UserSettings.SelectedStatisticPlayerIds = string.Join(
            ',',
            Players
                .Where(player => player.IsVisible)
                .Select(player => player.Id));
        App.UserSettings.Save();
    }

    /// <summary>
    /// Enthält ausgewertete Tipps mit Datensatznummern.
    /// </summary>
    private sealed record StoredTip(
        int PlayerId,
        int MatchId,
        int? HomeGoals,
        int? AwayGoals,
        int? Points);

    /// <summary>
    /// Fills one OverviewRow per player with point extremes, averages, tendency hits and counts per
    /// point value.
    /// </summary>
    private void BuildOverview(IReadOnlyList<Player> players)
    {
        OverviewRows.Clear();
        // A match counts as completed only when both goal values are present.
        var completedMatches = _matches
            .Where(match => match.HomeGoals.HasValue &&
                            match.AwayGoals.HasValue)
            .ToList();
        // Number of distinct matchdays with a completed match; a match without a matchday uses its
        // match number divided by 10, e.g. 57 gives 5, and negative results are clamped to 0.
        int tipDayCount = completedMatches
            .Select(match => match.MatchdayId ??
                             Math.Max(0, (match.MatchId ?? 0) / 10))
            .Distinct()
            .Count();

        foreach (var player in players)
        {
            // Only tips that already have points count toward this player's figures.
            var playerTips = _tips.Where(tip =>
                tip.PlayerId == player.Id && tip.Points.HasValue).ToList();
            // Tips are grouped into days by integer division of the match number by 10, so matches
            // 120 to 129 form day 12; days without scored tips get no entry.
            var pointsByDay = playerTips
                .GroupBy(tip => tip.MatchId / 10)
                .Select(group => group.Sum(tip => tip.Points ?? 0))
                .ToList();
            // A tendency is correct when the sign of the tipped and the real goal difference
            // agree, e.g. a 2-1 tip against a 3-0 result; the match is looked up by a linear
            // search for each tip.
            int correctTendencies = playerTips.Count(tip =>
            {
                var match = _matches.FirstOrDefault(candidate =>
                    candidate.MatchId == tip.MatchId);
                return match is { HomeGoals: not null, AwayGoals: not null } &&
                       tip.HomeGoals.HasValue && tip.AwayGoals.HasValue &&
                       Math.Sign(tip.HomeGoals.Value - tip.AwayGoals.Value) ==
                       Math.Sign(match.HomeGoals.Value -
                                 match.AwayGoals.Value);
            });
            // HighestDay and LowestDay fall back to 0 when the player has no scored tips.
            var row = new OverviewRow
            {
                Name = player.Name ?? string.Empty,
                TipperColor = player.Color,
                IsSelectedTipper = ShouldHighlightSelectedTipper(player.Id),
                HighestDay = pointsByDay.Count == 0
                    ? 0 : pointsByDay.Max(),
                LowestDay = pointsByDay.Count == 0
                    ? 0 : pointsByDay.Min(),
                PointsPerDay = tipDayCount == 0
                    ? 0 : (double)pointsByDay.Sum() / tipDayCount,
                PointsPerMatch = playerTips.Count == 0
                    ? 0 : (double)playerTips.Sum(tip => tip.Points ?? 0) /
                          playerTips.Count,
                CorrectTendencies = correctTendencies,
                HitRate = completedMatches.Count == 0
                    ? 0 : (double)correctTendencies / completedMatches.Count
            };
            // Each scored tip increments two counters, one by exact point value in any range and
            // one array slot for 0 to 10.
            foreach (var tip in playerTips)
            {
                int points = tip.Points!.Value;
                // ScoreCounts takes any point value, including values above 10, and
                // SelectScoringPoint reads it.
                row.ScoreCounts[points] = row.ScoreCounts.GetValueOrDefault(points) + 1;
                // Values outside 0 to 10 would lie past the eleven array slots, so they are
                // counted in ScoreCounts only.
                if (points is >= 0 and <= 10)
                {
                    row.PointCounts[points]++;
                }
            }
            OverviewRows.Add(row);
        }
    }

    /// <summary>
    /// Counts, for each player, the completed matches for which that player has no tip with both
    /// goals, and ranks players with at least one gap.
    /// </summary>
    private void BuildMissingTipStatistics(IReadOnlyList<Player> players)
    {
        MissingTipStatistics.Clear();
        var completedMatchIds = _matches
            .Where(match => match.MatchId.HasValue &&
                            match.HomeGoals.HasValue &&
                            match.AwayGoals.HasValue)
            .Select(match => match.MatchId!.Value)
            .ToHashSet();
        // A tip counts only with both goals present; a tip that exists without goals still counts
        // as missing.
        var submittedTips = _tips
            .Where(tip => completedMatchIds.Contains(tip.MatchId) &&
                          tip.HomeGoals.HasValue &&
                          tip.AwayGoals.HasValue)
            .Select(tip => (tip.PlayerId, tip.MatchId))
            .ToHashSet();

        // A player without an id gets a count of 0 and is therefore filtered out.
        var rows = players
            .Select(player => new
            {
                Name = player.Name ?? string.Empty,
                TipperColor = player.Color,
                IsSelectedTipper = ShouldHighlightSelectedTipper(player.Id),
                Count = player.Id.HasValue
                    ? completedMatchIds.Count(matchId =>
                        !submittedTips.Contains((player.Id.Value, matchId)))
                    : 0
            })
            .Where(row => row.Count > 0)
            .OrderByDescending(row => row.Count)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Tied players share the position shown on the first of them and the rest get an empty
        // text, so counts 5, 5, 3 give "1.", "", "3.".
        for (int index = 0; index < rows.Count; index++)
        {
            string position = index == 0 || rows[index].Count !=
                rows[index - 1].Count
                ? $"{index + 1}."
                : string.Empty;
            MissingTipStatistics.Add(new MissingTipRow(
                position, rows[index].Name, rows[index].Count,
                rows[index].TipperColor, rows[index].IsSelectedTipper));
        }
    }

    /// <summary>
    /// Splits each player's tips by the real outcome of the completed match and counts how often
    /// the tipped tendency matched it.
    /// </summary>
    private void BuildHomeAwayHitStatistics(IReadOnlyList<Player> players)
    {
        HomeWinHitStatistics.Clear();
        DrawHitStatistics.Clear();
        AwayWinHitStatistics.Clear();
        // Completed matches are keyed by match number; two matches with the same number would make
        // ToDictionary throw.
        var matches = _matches.Where(match =>
            match.MatchId.HasValue && match.HomeGoals.HasValue &&
            match.AwayGoals.HasValue)
            .ToDictionary(match => match.MatchId!.Value);
        var homeWinHits = new List<(Player Player, int Hits, int Tips)>();
        var drawResultHits = new List<(Player Player, int Hits, int Tips)>();
        var awayWinHits = new List<(Player Player, int Hits, int Tips)>();
        foreach (var player in players)
        {
            int homeHits = 0, homeTips = 0, drawHits = 0, drawTips = 0;
            int awayHits = 0, awayTips = 0;
            foreach (var tip in _tips.Where(tip =>
                tip.PlayerId == player.Id &&
                tip.HomeGoals.HasValue && tip.AwayGoals.HasValue))
            {
                // Tips for matches that are unfinished or have no number are skipped.
                if (!matches.TryGetValue(tip.MatchId, out var match))
                {
                    continue;
                }
                int matchTendency = Math.Sign(match.HomeGoals!.Value -
                                              match.AwayGoals!.Value);
                int tipTendency = Math.Sign(tip.HomeGoals!.Value -
                                            tip.AwayGoals!.Value);
                // The real outcome picks the bucket: positive sign is a home win, negative an away
                // win, zero a draw.
                if (matchTendency > 0)
                {
                    homeTips++;
                    if (tipTendency > 0) homeHits++;
                }
                else if (matchTendency < 0)
                {
                    awayTips++;
                    if (tipTendency < 0) awayHits++;
                }
                else
                {
                    drawTips++;
                    if (tipTendency == 0) drawHits++;
                }
            }
            // A player appears in a list only with at least one tip on that outcome, so Tips is
            // never zero in BuildOutcomeHitRows.
            if (homeTips > 0) homeWinHits.Add((player, homeHits, homeTips));
            if (drawTips > 0) drawResultHits.Add((player, drawHits, drawTips));
            if (awayTips > 0) awayWinHits.Add((player, awayHits, awayTips));
        }
        BuildOutcomeHitRows(HomeWinHitStatistics, homeWinHits);
        BuildOutcomeHitRows(DrawHitStatistics, drawResultHits);
        BuildOutcomeHitRows(AwayWinHitStatistics, awayWinHits);
    }

    /// <summary>
    /// Ranks rows by hit rate, then by number of tips, then by name, and writes position, name and
    /// formatted rate into the target list.
    /// </summary>
    private static void BuildOutcomeHitRows(
        ObservableCollection<OutcomeHitRow> destination,
        IEnumerable<(Player Player, int Hits, int Tips)> rows)
    {
        var ordered = rows
            .OrderByDescending(row => (double)row.Hits / row.Tips)
            .ThenByDescending(row => row.Tips)
            .ThenBy(row => row.Player.Name,
                StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        for (int index = 0; index < ordered.Count; index++)
        {
            var row = ordered[index];
            // Ties are found by cross-multiplying instead of comparing doubles: 2/4 and 1/2 tie
            // because 2 * 2 equals 1 * 4; the long cast keeps the products from overflowing.
            string position = index == 0 ||
                              (long)row.Hits * ordered[index - 1].Tips !=
                              (long)ordered[index - 1].Hits * row.Tips
                ? $"{index + 1}." : string.Empty;
            destination.Add(new OutcomeHitRow(
                position, row.Player.Name ?? string.Empty,
                $"{(double)row.Hits / row.Tips:P0} ({row.Hits}/{row.Tips})",
                row.Player.Color,
                ShouldHighlightSelectedTipper(row.Player.Id)));
        }
    }

    /// <summary>
    /// Counts per player how often a tipped tendency differed from the most common tendency for a
    /// completed match, and how often such a different tip was right.
    /// </summary>
    private void BuildBoldTipStatistics(IReadOnlyList<Player> players)
    {
        BoldTipStatistics.Clear();
        var completedMatches = _matches
            .Where(match => match.MatchId.HasValue &&
                            match.HomeGoals.HasValue &&
                            match.AwayGoals.HasValue)
            .ToDictionary(match => match.MatchId!.Value);
        // Keyed by player id; players without an id are left out, and two players with the same id
        // would make ToDictionary throw.
        var totals = players
            .Where(player => player.Id.HasValue)
            .ToDictionary(player => player.Id!.Value,
                _ => new MutableBoldTip());

        // Tips are grouped per completed match, and only tips with both goals take part.
        foreach (var matchTips in _tips
                     .Where(tip => tip.HomeGoals.HasValue &&
                                   tip.AwayGoals.HasValue &&
                                   completedMatches.ContainsKey(tip.MatchId))
                     .GroupBy(tip => tip.MatchId))
        {
            var tips = matchTips.ToList();
            // Groups the match's tips by tendency and orders the groups by size, so the first
            // group is the majority.
            var majority = tips
                .GroupBy(tip =>
                    Math.Sign(tip.HomeGoals!.Value - tip.AwayGoals!.Value))
                .Select(group => new { Tendency = group.Key, Count = group.Count() })
                .OrderByDescending(group => group.Count)
                .ToList();
            // A match where the two largest groups are equal, e.g. four home-win tips and four
            // draw tips, has no majority and is skipped.
            if (majority.Count == 0 ||
                (majority.Count > 1 && majority[0].Count == majority[1].Count))
            {
                continue;
            }

            int majorityTendency = majority[0].Tendency;
            var match = completedMatches[matchTips.Key];
            int actualTendency = Math.Sign(match.HomeGoals!.Value -
                                           match.AwayGoals!.Value);
            foreach (var tip in tips)
            {
                int tipTendency = Math.Sign(tip.HomeGoals!.Value -
                                            tip.AwayGoals!.Value);
                // Tips that follow the majority, and tips by players not in totals, are ignored.
                if (tipTendency == majorityTendency ||
                    !totals.TryGetValue(tip.PlayerId, out var total))
                {
                    continue;
                }
                total.Dissenting++;
                // A dissenting tip counts as correct when its tendency equals the real result's
                // tendency.
                if (tipTendency == actualTendency)
                {
                    total.CorrectDissenting++;
                }
            }
        }

        // Only players with at least one dissenting tip are listed; they are ranked by dissent
        // count, then by correct dissents, then by name.
        var rows = players
            .Where(player => player.Id.HasValue &&
                             totals[player.Id.Value].Dissenting > 0)
            .Select(player => (
                Player: player,
                Total: totals[player.Id!.Value]))
            .OrderByDescending(row => row.Total.Dissenting)
            .ThenByDescending(row => row.Total.CorrectDissenting)
            .ThenBy(row => row.Player.Name,
                StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        for (int index = 0; index < rows.Count; index++)
        {
            // The position is shared only when the dissent counts are equal, even if the correct
            // counts differ.
            string position = index == 0 ||
                              rows[index].Total.Dissenting !=
                              rows[index - 1].Total.Dissenting
                ? $"{index + 1}."
                : string.Empty;
            BoldTipStatistics.Add(new BoldTipRow(
                position, rows[index].Player.Name ?? string.Empty,
                rows[index].Total.Dissenting,
                rows[index].Total.CorrectDissenting,
                rows[index].Player.Color,
                ShouldHighlightSelectedTipper(rows[index].Player.Id)));
        }
    }

    /// <summary>
    /// Counts how often each player had the highest and the lowest point total on a completed
    /// matchday.
    /// </summary>
    private void BuildMatchdayWinners(IReadOnlyList<Player> players)
    {
        DailyWinners.Clear();
        DailyLosers.Clear();
        // Days come from completed matches, using the matchday or else the match number divided by
        // 10.
        var matchdayIds = _matches
            .Where(match => match.HomeGoals.HasValue && match.AwayGoals.HasValue)
            .Select(match => match.MatchdayId ?? (match.MatchId ?? 0) / 10)
            .Distinct();
        // Counts are keyed by player name ignoring case, so two players with names that differ
        // only in case share one count.
        var winCounts = new Dictionary<string, int>(
            StringComparer.CurrentCultureIgnoreCase);
        var lossCounts = new Dictionary<string, int>(
            StringComparer.CurrentCultureIgnoreCase);
        foreach (int day in matchdayIds)
        {
            // Every player gets a total for each day, so a player without tips on a day has 0
            // points and can be that day's loser.
            var pointsByTipper = players
                .Select(player => new
                {
                    Name = player.Name ?? string.Empty,
                    Points = _tips
                        .Where(tip =>
                            tip.PlayerId ==
                            player.Id &&
                            tip.MatchId / 10 == day &&
                            tip.Points.HasValue)
                        .Sum(tip => tip.Points ?? 0)
                })
                .ToList();
            // This list is empty only when there are no players at all.
            if (pointsByTipper.Count == 0)
            {
                continue;
            }

            int highestPoints = pointsByTipper.Max(row => row.Points);
            int lowestPoints = pointsByTipper.Min(row => row.Points);
            // All players level on the top score get a win, so points 12, 12, 8 give two wins and
            // one loss; if all are equal, everyone gets both a win and a loss.
            foreach (var winner in pointsByTipper.Where(
                         row => row.Points == highestPoints))
            {
                winCounts[winner.Name] =
                    winCounts.GetValueOrDefault(winner.Name) + 1;
            }
            foreach (var loser in pointsByTipper.Where(
                         row => row.Points == lowestPoints))
            {
                lossCounts[loser.Name] =
                    lossCounts.GetValueOrDefault(loser.Name) + 1;
            }
        }

        // Sorted by count descending, then by name in the default string order.
        foreach (var winner in winCounts
                     .OrderByDescending(row => row.Value)
                     .ThenBy(row => row.Key))
        {
            DailyWinners.Add(CreateWinnerLoserRow(
                winner.Key, winner.Value, players));
        }
        foreach (var loser in lossCounts
                     .OrderByDescending(row => row.Value)
                     .ThenBy(row => row.Key))
        {
            DailyLosers.Add(CreateWinnerLoserRow(
                loser.Key, loser.Value, players));
        }
    }

    /// <summary>
    /// Finds the first player whose name equals the key ignoring case to take the color and
    /// highlight; with no match the color is empty and nothing is highlighted.
    /// </summary>
    private static WinnerLoserRow CreateWinnerLoserRow(
        string name,
        int count,
        IReadOnlyList<Player> players)
    {
        var player = players.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, name,
                StringComparison.CurrentCultureIgnoreCase));
        return new WinnerLoserRow(
            name, count, player?.Color ?? string.Empty,
            ShouldHighlightSelectedTipper(player?.Id));
    }

    /// <summary>
    /// True only when highlighting is turned on in the user settings and the id equals the
    /// configured tipper id; a null id never matches.
    /// </summary>
    private static bool ShouldHighlightSelectedTipper(int? playerId)
    {
        return App.UserSettings.HighlightSelectedTipper &&
               playerId.HasValue &&
               playerId.Value == App.UserSettings.SelectedTipperId;
    }

    /// <summary>
    /// Ermittelt die Platzierungen mit dem gewählten Punktewert.
    /// </summary>
    public void SelectScoringPoint(int pointValue)
    {
        // Only values listed in AvailableScoringPoints are accepted, so 0, negative values and
        // values missing from the settings throw.
        if (!AvailableScoringPoints.Contains(pointValue))
        {
            throw new ArgumentOutOfRangeException(
                nameof(pointValue), pointValue,
                "Der Punktewert ist nicht in den aktuellen Einstellungen enthalten.");
        }

        SelectedPointValue = pointValue;
        PointStatistics.Clear();
        // Reads the per-player counts from OverviewRows, so the result is empty until LoadAsync
        // has run; players with no tip worth this value are left out.
        var rows = OverviewRows
            .Select(row => new
            {
                row.Name,
                row.TipperColor,
                row.IsSelectedTipper,
                Count = row.ScoreCounts.GetValueOrDefault(pointValue)
            })
            .Where(row => row.Count > 0)
            .OrderByDescending(row => row.Count)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Equal counts share the first position and the rest get an empty text, as in the other
        // ranked lists.
        for (int index = 0; index < rows.Count; index++)
        {
            string position = index == 0 || rows[index].Count !=
                rows[index - 1].Count
                ? $"{index + 1}."
                : string.Empty;
            PointStatistics.Add(new PointStatisticRow(
                position, rows[index].Name, rows[index].Count,
                rows[index].TipperColor, rows[index].IsSelectedTipper));
        }
    }

    /// <summary>
    /// Builds the frequency list of real final scores and a single row with the counts of home
    /// wins, draws and away wins.
    /// </summary>
    private void BuildResultStatistics()
    {
        ScoreFrequencies.Clear();
        Trends.Clear();
        var completed = _matches.Where(match =>
            match.HomeGoals.HasValue && match.AwayGoals.HasValue)
            .ToList();
        // Scores are ordered by how often they occurred, then by home goals and away goals, so
        // between equally common results 1-0 comes before 1-1.
        foreach (var group in completed
            .GroupBy(match => (match.HomeGoals!.Value, match.AwayGoals!.Value))
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key.Item1).ThenBy(group => group.Key.Item2))
        {
            int count = group.Count();
            // The share is the count over all completed matches, e.g. 6 of 40 gives 0.15.
            ScoreFrequencies.Add(new ScoreFrequencyRow(
                count, $"{group.Key.Item1} - {group.Key.Item2}",
                completed.Count == 0 ? 0 : (double)count / completed.Count));
        }

        // Trends always holds exactly one row after this method.
        Trends.Add(new TrendRow(
            completed.Count(match => match.HomeGoals > match.AwayGoals),
            completed.Count(match => match.HomeGoals == match.AwayGoals),
            completed.Count(match => match.HomeGoals < match.AwayGoals)));
    }

    /// <summary>
    /// Fills the sorted matchday list and, for every Players option, the three chart series with
    /// one value per matchday in the same order.
    /// </summary>
    private void BuildHistory(IReadOnlyList<Player> players)
    {
        Matchdays.Clear();
        // Sorted ascending so that the series index i belongs to Matchdays[i].
        var days = _matches
            .Where(match => match.HomeGoals.HasValue && match.AwayGoals.HasValue)
            .Select(match => match.MatchdayId ?? (match.MatchId ?? 0) / 10)
            .Distinct().Order().ToList();
        foreach (var day in days)
        {
            Matchdays.Add(day);
        }

        // Series are cleared first, so a reload replaces the earlier values instead of appending
        // to them.
        foreach (var player in Players)
        {
            player.PlacementPoints.Clear();
            player.AveragePoints.Clear();
            player.TotalPoints.Clear();
            int total = 0;
            var dayPoints = new Dictionary<int, int>();
            foreach (var tip in _tips.Where(tip =>
                         tip.PlayerId == player.Id && tip.Points.HasValue))
            {
                // Points are summed per day, with the day taken as the match number divided by 10.
                int day = tip.MatchId / 10;
                dayPoints[day] = dayPoints.GetValueOrDefault(day) +
                                 tip.Points!.Value;
            }

            var cumulativeByDay = new Dictionary<int, int>();
            // A day without tips adds nothing, so the running total stays flat; with day points
            // 10, 0, 7 the totals are 10, 10, 17.
            foreach (int day in days)
            {
                total += dayPoints.GetValueOrDefault(day);
                cumulativeByDay[day] = total;
                player.TotalPoints.Add(total);
                // Divides the running total by the matchday number itself, at least 1, rather than
                // by the count of days so far; day 4 with 20 points gives 5.
                player.AveragePoints.Add((double)total / Math.Max(1, day));
            }

            // Stored so that the placement pass below can read each player's total for any day.
            player.CumulativeByDay = cumulativeByDay;
        }

        foreach (var day in days)
        {
            // Players are ranked by running total, then by name; equal totals still get
            // consecutive places, ordered alphabetically.
            var placements = Players
                .OrderByDescending(player =>
                    player.CumulativeByDay.GetValueOrDefault(day))
                .ThenBy(player => player.Name,
                    StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            for (int index = 0; index < placements.Count; index++)
            {
                placements[index].PlacementPoints.Add(index + 1);
            }
        }
    }

    /// <summary>
    /// Rebuilds the per-team points and the predicted table for SelectedPlayerId; with no options
    /// or no selection it leaves both lists as they were.
    /// </summary>
    private void BuildPlayerStatistics()
    {
        if (Players.Count == 0 || SelectedPlayerId == 0)
        {
            return;
        }

        // Only the selected player's scored tips with both goals feed the team points.
        var selectedTips = _tips.Where(tip =>
            tip.PlayerId == SelectedPlayerId && tip.Points.HasValue &&
            tip.HomeGoals.HasValue && tip.AwayGoals.HasValue).ToList();
        // Holds all numbered matches, finished or not; duplicate match numbers would make
        // ToDictionary throw.
        var matchesById = _matches.Where(match => match.MatchId.HasValue)
            .ToDictionary(match => match.MatchId!.Value);

        var teamScores = new List<(string Team, int Points)>();
        foreach (var tip in selectedTips)
        {
            if (!matchesById.TryGetValue(tip.MatchId, out var match))
                continue;
            // In "Gesamt" mode one tip counts for both teams, so a 3-point tip adds 3 to the home
            // team and 3 to the away team.
            if (TeamMode == "Gesamt" || TeamMode == "Heim")
                teamScores.Add((match.HomeTeam ?? string.Empty, tip.Points ?? 0));
            if (TeamMode == "Gesamt" || TeamMode == "Auswärts")
                teamScores.Add((match.AwayTeam ?? string.Empty, tip.Points ?? 0));
        }

        TeamPoints.Clear();
        // Teams are grouped by exact name and ordered by summed points, then by name; an empty
        // team name is dropped.
        foreach (var team in teamScores.Where(
                     item => item.Team.Length > 0)
                     .GroupBy(item => item.Team)
                     .OrderByDescending(group => group.Sum(item => item.Points))
                     .ThenBy(group => group.Key))
        {
            // Index 0 to 10 holds how many of the player's tips on this team scored that many
            // points; point values outside that range are left out here but still count in the
            // sum.
            var scoreCounts = new int[11];
            // All selected tips are scanned again for each team, so the work grows with teams
            // times tips.
            foreach (var tip in selectedTips)
            {
                if (!matchesById.TryGetValue(tip.MatchId, out var match) ||
                    tip.Points is < 0 or > 10)
                {
                    continue;
                }
                // Uses the same mode rule as the sum above, but compares team names ignoring case.
                bool includesTeam =
                    (TeamMode == "Gesamt" || TeamMode == "Heim") &&
                    string.Equals(
                        match.HomeTeam, team.Key,
                        StringComparison.CurrentCultureIgnoreCase) ||
                    (TeamMode == "Gesamt" || TeamMode == "Auswärts") &&
                    string.Equals(
                        match.AwayTeam, team.Key,
                        StringComparison.CurrentCultureIgnoreCase);
                if (includesTeam)
                {
                    scoreCounts[tip.Points!.Value]++;
                }
            }
            TeamPoints.Add(new TeamPointsRow(
                team.Key, team.Sum(item => item.Points), scoreCounts));
        }

        // Team names are keys ignoring case; the table uses every tip of the player with both
        // goals, scored or not, finished match or not, and ignores TeamMode.
        var tipTable = new Dictionary<string, MutablePredictedTableRow>(
            StringComparer.CurrentCultureIgnoreCase);
        foreach (var tip in _tips.Where(tip =>
                     tip.PlayerId == SelectedPlayerId &&
                     tip.HomeGoals.HasValue && tip.AwayGoals.HasValue))
        {
            // Tips for unknown matches or for matches with a blank team name are skipped.
            if (!matchesById.TryGetValue(tip.MatchId, out var match) ||
                string.IsNullOrWhiteSpace(match.HomeTeam) ||
                string.IsNullOrWhiteSpace(match.AwayTeam))
            {
                continue;
            }
            if (!tipTable.TryGetValue(match.HomeTeam, out var home))
                tipTable[match.HomeTeam] = home =
                    new MutablePredictedTableRow(match.HomeTeam);
            if (!tipTable.TryGetValue(match.AwayTeam, out var away))
                tipTable[match.AwayTeam] = away =
                    new MutablePredictedTableRow(match.AwayTeam);
            // The tip is booked for both sides, as if it were the real result: the home team from
            // the home view, the away team from the away view.
            home.AddGame(tip.HomeGoals!.Value, tip.AwayGoals!.Value, true);
            away.AddGame(tip.HomeGoals!.Value, tip.AwayGoals!.Value, false);
        }

        PredictedTable.Clear();
        // Ranked by points, then goal difference, then goals scored, then team name; the position
        // is index + 1 with no shared places.
        var rows = tipTable.Values
            .OrderByDescending(row => row.Points)
            .ThenByDescending(row => row.Difference)
            .ThenByDescending(row => row.GoalsFor)
            .ThenBy(row => row.Team).ToList();
        for (int index = 0; index < rows.Count; index++)
        {
            PredictedTable.Add(new PredictedTableRow(
                index + 1, rows[index].Team, rows[index].Points,
                rows[index].Wins, rows[index].Draws, rows[index].Losses));
        }
    }

    /// <summary>
    /// Enthält eine Übersichtszeile.
    /// </summary>
    public sealed class OverviewRow
    {
        /// <summary>
        /// Set once when BuildOverview creates the row.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        public string TipperColor { get; init; } = string.Empty;
        public bool IsSelectedTipper { get; init; }
        /// <summary>
        /// Eleven slots for point values 0 to 10; BuildOverview increments them after creating the
        /// row, which is why the array is not init-only.
        /// </summary>
        public int[] PointCounts { get; } = new int[11];
        /// <summary>
        /// Maps any point value to its number of tips; SelectScoringPoint reads it with 0 as the
        /// default.
        /// </summary>
        public Dictionary<int, int> ScoreCounts { get; } = [];
        public int HighestDay { get; init; }
        public int LowestDay { get; init; }
        public double PointsPerDay { get; init; }
        public double PointsPerMatch { get; init; }
        public int CorrectTendencies { get; init; }
        public double HitRate { get; init; }
        /// <summary>
        /// Bindable views of slots 10 down to 1; slot 0 has no property on this row.
        /// </summary>
        public int Ten => PointCounts[10];
        public int Nine => PointCounts[9];
        public int Eight => PointCounts[8];
        public int Seven => PointCounts[7];
        public int Six => PointCounts[6];
        public int Five => PointCounts[5];
        public int Four => PointCounts[4];
        public int Three => PointCounts[3];
        public int Two => PointCounts[2];
        public int One => PointCounts[1];
    }

    /// <summary>
    /// Enthält die Anzahl eines tatsächlichen Ergebnisses.
    /// </summary>
    public sealed record ScoreFrequencyRow(
        int Count,
        string Result,
        double Percentage)
    {
        /// <summary>
        /// Formats the share as a percentage with two decimals in the current culture.
        /// </summary>
        public string PercentageText => Percentage.ToString(
            "P2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Enthält die Anzahl der Ligatipper zum gewählten Punktewert.
    /// </summary>
    public sealed record PointStatisticRow(
        string Position,
        string Name,
        int Count,
        string TipperColor,
        bool IsSelectedTipper);

    /// <summary>
    /// Enthält die Anzahl fehlender Tipps.
    /// </summary>
    public sealed record MissingTipRow(
        string Position,
        string Name,
        int Count,
        string TipperColor,
        bool IsSelectedTipper);

    /// <summary>
    /// Enthält die Trefferquote der Tendenz für einen Spielausgang.
    /// </summary>
    public sealed record OutcomeHitRow(
        string Position,
        string Name,
        string HitRate,
        string TipperColor,
        bool IsSelectedTipper);

    /// <summary>
    /// Enthält abweichende Tipps von der Mehrheitsmeinung je Spiel.
    /// </summary>
    public sealed record BoldTipRow(
        string Position,
        string Name,
        int Dissenting,
        int CorrectDissenting,
        string TipperColor,
        bool IsSelectedTipper);

    /// <summary>
    /// Running counters per player that BuildBoldTipStatistics fills before it creates the
    /// immutable rows.
    /// </summary>
    private sealed class MutableBoldTip
    {
        public int Dissenting { get; set; }
        public int CorrectDissenting { get; set; }
    }

    /// <summary>
    /// Enthält die Anzahl am Spieltag top oder flop bewerteter Ligatipper.
    /// </summary>
    public sealed record WinnerLoserRow(
        string Name,
        int Count,
        string TipperColor,
        bool IsSelectedTipper);

    /// <summary>
    /// Enthält die Anzahl von Heim-, Unentschieden- und Auswärtssiegen.
    /// </summary>
    public sealed record TrendRow(int HomeWins, int Draws, int AwayWins);

    /// <summary>
    /// Enthält wählbare Ligatipper für das Diagramm.
    /// </summary>
    public sealed partial class PlayerOption : ObservableObject
    {
        /// <summary>
        /// The player id, or 0 for a player without one; LoadAsync matches options by it.
        /// </summary>
        [ObservableProperty]
        private int _id;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _color = string.Empty;

        [ObservableProperty]
        private bool _isSelectedTipper;

        /// <summary>
        /// Chart visibility; outside a sync, each change saves the whole selection through the
        /// handler set in LoadAsync.
        /// </summary>
        [ObservableProperty]
        private bool _isVisible;

        /// <summary>
        /// Series filled by BuildHistory with one value per entry of Matchdays: place, running
        /// total divided by the matchday number, and running total.
        /// </summary>
        public ObservableCollection<double> PlacementPoints { get; } = [];
        public ObservableCollection<double> AveragePoints { get; } = [];
        public ObservableCollection<double> TotalPoints { get; } = [];
        /// <summary>
        /// Running total per matchday; BuildHistory replaces the dictionary on each call.
        /// </summary>
        public Dictionary<int, int> CumulativeByDay { get; set; } = [];
    }

    /// <summary>
    /// Enthält die Punktwerte des ausgewählten Ligatippers für eine Mannschaft.
    /// </summary>
    public sealed record TeamPointsRow(string Team, int Points, int[] Scores)
    {
        /// <summary>
        /// Scores is expected to have eleven slots, as created in BuildPlayerStatistics; unlike
        /// OverviewRow, slot 0 is exposed as Zero.
        /// </summary>
        public int Ten => Scores[10];
        public int Nine => Scores[9];
        public int Eight => Scores[8];
        public int Seven => Scores[7];
        public int Six => Scores[6];
        public int Five => Scores[5];
        public int Four => Scores[4];
        public int Three => Scores[3];
        public int Two => Scores[2];
        public int One => Scores[1];
        public int Zero => Scores[0];
    }

    /// <summary>
    /// Enthält eine aus Tipps abgeleitete Zeile der Ligatabelle.
    /// </summary>
    public sealed record PredictedTableRow(
        int Position,
        string Team,
        int Points,
        int Wins,
        int Draws,
        int Losses);


    /// <summary>
    /// Ermittelt die Kennzahlen einer aus Tipps abgeleiteten Mannschaft.
    /// </summary>
    private sealed class MutablePredictedTableRow(string team)
    {
        /// <summary>
        /// Holds the name under which BuildPlayerStatistics first created the row.
        /// </summary>
        public string Team { get; } = team;
        public int Points { get; private set; }
        public int Wins { get; private set; }
        public int Draws { get; private set; }
        public int Losses { get; private set; }
        public int GoalsFor { get; private set; }
        public int Difference { get; private set; }

        /// <summary>
        /// Adds one tipped game from the view of this team; homeSide says which goal value is this
        /// team's own.
        /// </summary>
        public void AddGame(
            int homeGoals,
            int awayGoals,
            bool homeSide)
        {
            // For a 2-1 tip, the home side scores 2 and concedes 1 and the away side scores 1 and
            // concedes 2.
            int scored = homeSide ? homeGoals : awayGoals;
            int conceded = homeSide ? awayGoals : homeGoals;
            GoalsFor += scored;
            Difference += scored - conceded;
            // A win gives 3 points and a draw 1; with a 2-1 tip the home team gains 3 points and
            // +1 difference, and the away team gains 0 points and -1.
            if (scored > conceded)
            {
                Wins++;
                Points += 3;
            }
            else if (scored == conceded)
            {
                Draws++;
                Points++;
            }
            else
            {
                Losses++;
            }
        }
    }
}
