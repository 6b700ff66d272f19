/*
 * Builds the rows of the standings screen as four different tables: points on the current
 * matchday, matchday-tip points summed over all matchdays, an overall table that adds extra-tip
 * points and breaks ties, and a table of prize money. Each Load method reads every player from the
 * repositories and builds one PlayerStandingRow per player. It then sorts the rows and, on the WPF
 * dispatcher, clears Rows and refills it while giving out ranks, so tied rows share a rank and
 * only the first of them shows a Place. Title and TableWidth are set alongside so the view can
 * label the table and size it. The overall table needs the points settings that
 * PrepareTotalsViewAsync loads; LoadTotalsWithExtrasAsync calls it when nothing is cached and
 * clears the cache at its end.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;

namespace LigaTipper.UI.ViewModels;
/// <summary>
/// Viewmodel für die Darstellung der Tabelle jedes Spieltags und der Gesamttabelle
/// </summary>
public partial class StandingViewModel : ObservableObject
{
    private readonly IPlayerRepository _playerRepository;
    private readonly ITipRepository _tipRepository;
    private readonly IMatchRepository _matchRepository;
    private readonly IExtraTipRepository _zusatzRepository;
    private readonly IJackpotRepository _jackpotRepository;
    private readonly IWinningsRepository _preisgeldRepository;
    /// <summary>
    /// Points settings cached by PrepareTotalsViewAsync and read once by LoadTotalsWithExtrasAsync,
    /// which sets the field back to null, so the next overall load reads the settings again.
    /// </summary>
    private PointsSettings? _preparedTotalSettings;

    /// <summary>
    /// Point values used as tie-breakers in the overall table, in the order they are compared;
    /// their count also sets how many extra columns TableWidth makes room for.
    /// </summary>
    public IReadOnlyList<int> TieBreakPointValues { get; private set; } = Array.Empty<int>();

    /// <summary>
    /// Every dependency is required, and a null argument throws ArgumentNullException at once.
    /// </summary>
    public StandingViewModel(
        IPlayerRepository playerRepository,
        ITipRepository tipRepository,
        IMatchRepository matchRepository,
        IExtraTipRepository zusatzRepository,
        IJackpotRepository jackpotRepository,
        IWinningsRepository preisgeldRepository)
    {
        _playerRepository = playerRepository ?? throw new ArgumentNullException(nameof(playerRepository));
        _tipRepository = tipRepository ?? throw new ArgumentNullException(nameof(tipRepository));
        _matchRepository = matchRepository ?? throw new ArgumentNullException(nameof(matchRepository));
        _zusatzRepository = zusatzRepository ?? throw new ArgumentNullException(nameof(zusatzRepository));
        _jackpotRepository = jackpotRepository ?? throw new ArgumentNullException(nameof(jackpotRepository));
        _preisgeldRepository = preisgeldRepository ?? throw new ArgumentNullException(nameof(preisgeldRepository));

        // Rows is created once and has no setter, so the loads clear and refill the same
        // collection and views bound to it stay attached.
        Rows = new ObservableCollection<PlayerStandingRow>();
    }

    public ObservableCollection<PlayerStandingRow> Rows { get; }

    [ObservableProperty]
    private int _currentMatchday;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private int _tableWidth;

    public async Task LoadMatchdayAsync(CancellationToken ct = default)
    {
        // If the repository reports no current matchday, matchday 1 is used.
        CurrentMatchday = await _matchRepository.GetCurrentMatchdayAsync() ?? 1;
        Title = $"Punkte am {CurrentMatchday}. Spieltag";
        TableWidth = 320;
        // Empties the table while the data loads; the dispatcher step below clears it again before
        // adding the new rows.
        Rows.Clear();

        var players = await _playerRepository.GetAllAsync().ConfigureAwait(false);
        var tempList = new List<PlayerStandingRow>();

        foreach (var p in players)
        {
            var tips = await _tipRepository.GetTipsForPlayerAsync(p.Id, CurrentMatchday, ct).ConfigureAwait(false);
            // A null tip list counts as 0 points and 0 tips played.
            var points = tips?.Sum(t => t.Points) ?? 0;
            var tipsPlayed = tips?.Count ?? 0;

            tempList.Add(new PlayerStandingRow
            {
                PlayerId = p.Id ?? 0,
                Name = p.Name ?? string.Empty,
                Points = points,
                TipsPlayed = tipsPlayed,
                IsSelectedTipper = ShouldHighlight(p.Id),
                TipperColor = p.Color
            });
        }

        // Most points first; equal points fall back to the default string order of the names.
        var ordered = tempList
            .OrderByDescending(r => r.Points)
            .ThenBy(r => r.Name)
            .ToList();

        // The awaits above use ConfigureAwait(false), so the bound ObservableCollection is changed
        // through the dispatcher on the UI thread.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Ensure UI thread
            Rows.Clear();
            // rank counts positions 1, 2, 3 and so on, while placeRank only moves up to rank when
            // the points change. Points 10, 10, 7 give ranks 1, 1, 3 and Place values "1.", "" and
            // "3.".
            int rank = 1;
            int? lastPoints = null;
            int placeRank = 0;
            foreach (var r in ordered)
            {
                if (lastPoints == null || r.Points != lastPoints)
                {
                    placeRank = rank;
                    r.Place = $"{placeRank}.";
                }
                else
                {
                    r.Place = string.Empty;
                }

                r.Rank = placeRank;
                lastPoints = r.Points;
                Rows.Add(r);
                rank++;
            }
        }).Task.ConfigureAwait(false);
    }
    /// <summary>
    /// Ranks players by their matchday-tip points over all matchdays; Points and TotalPoints get
    /// the same value, and the sort and the ties are keyed on TotalPoints.
    /// </summary>
    public async Task LoadMatchdaysAsync(CancellationToken ct = default)
    {
        CurrentMatchday = await _matchRepository.GetCurrentMatchdayAsync().ConfigureAwait(false) ?? 1;
        Title = "Stand - Spieltagstipps";
        TableWidth = 320;

        var players = await _playerRepository.GetAllAsync().ConfigureAwait(false);
        var tempList = new List<PlayerStandingRow>();

        foreach (var p in players)
        {
            // Cancellation is checked once per player, before that player's queries.
            ct.ThrowIfCancellationRequested();
            var points = await _tipRepository.GetTotalPointsForPlayerAsync(p.Id, ct).ConfigureAwait(false);
            var tips = await _tipRepository.GetTipsForPlayerAsync(p.Id, CurrentMatchday, ct).ConfigureAwait(false);

            tempList.Add(new PlayerStandingRow
            {
                PlayerId = p.Id ?? 0,
                Name = p.Name ?? string.Empty,
                IsSelectedTipper = ShouldHighlight(p.Id),
                TipperColor = p.Color,                
                Points = points,
                TotalPoints = points
            });
        }

        // Names break ties without regard to case, using the current culture.
        var ordered = tempList
            .OrderByDescending(r => r.TotalPoints)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Ensure UI thread
            Rows.Clear();
            // Same rank scheme as the single-matchday table, keyed on TotalPoints.
            int rank = 1;
            int? lastTotal = null;
            int placeRank = 0;
            foreach (var r in ordered)
            {
                if (lastTotal == null || r.TotalPoints != lastTotal)
                {
                    placeRank = rank;
                    r.Place = $"{placeRank}.";
                }
                else
                {
                    r.Place = string.Empty;
                }

                r.Rank = placeRank;
                lastTotal = r.TotalPoints;
                Rows.Add(r);
                rank++;
            }
        }).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Zeigt die Gesamttabelle mit Spiel- und Zusatztipps
    /// </summary>
    public async Task PrepareTotalsViewAsync(CancellationToken ct = default)
    {
        Title = "Gesamtstand";
        // The settings are cached for LoadTotalsWithExtrasAsync so that the column layout and the
        // ranking use the same tie-break values.
        _preparedTotalSettings = await _tipRepository.GetPointsSettingsAsync(ct).ConfigureAwait(false);
        TieBreakPointValues = _preparedTotalSettings.GetTieBreakPointValues();
        // A base width of 500 plus 76 for each tie-break column; three tie-break values give 500 +
        // 228 = 728.
        TableWidth = 500 + (TieBreakPointValues.Count * 76);
    }

    public async Task LoadTotalsWithExtrasAsync(CancellationToken ct = default)
    {
        // When nothing is prepared, or an earlier load has used up the cache, the settings are
        // prepared here, which also sets Title, TieBreakPointValues and TableWidth.
        if (_preparedTotalSettings == null)
        {
            await PrepareTotalsViewAsync(ct).ConfigureAwait(false);
        }

        // The same tie-break values drive the count columns, the sort order and the tie detection
        // below.
        var tieBreakPointValues = _preparedTotalSettings!.GetTieBreakPointValues();

        var players = await _playerRepository.GetAllAsync().ConfigureAwait(false);
        var tempList = new List<PlayerStandingRow>();

        // Extra-tip points are loaded once as a dictionary keyed by player id, not per player.
        var zusatzPunkte = await _zusatzRepository.GetAllPunkteAsync(ct).ConfigureAwait(false);

        foreach (var p in players)
        {
            ct.ThrowIfCancellationRequested();

            var spieltagsPunkte = await _tipRepository.GetTotalPointsForPlayerAsync(p.Id, ct).ConfigureAwait(false);
            // A player without an id, or with no dictionary entry, keeps 0 extra points, since
            // TryGetValue leaves the out value at 0 when the key is missing.
            var zusatz = 0;
            if (p.Id.HasValue)
                zusatzPunkte.TryGetValue(p.Id.Value, out zusatz);

            var rankingStats = await _tipRepository.GetRankingStatsForPlayerAsync(p.Id, ct).ConfigureAwait(false);

            tempList.Add(new PlayerStandingRow
            {
                PlayerId = p.Id ?? 0,
                Name = p.Name ?? string.Empty,
                IsSelectedTipper = ShouldHighlight(p.Id),
                TipperColor = p.Color,
                Points = spieltagsPunkte,
                ExtraPoints = zusatz,
                TotalPoints = spieltagsPunkte + zusatz,
                RankingStats = rankingStats
            });
        }

        // One hit count per tie-break value, in the same order as TieBreakPointValues, so the
        // counts line up with the table columns.
        foreach (var row in tempList)
        {
            row.TieBreakCounts = tieBreakPointValues
                .Select(row.RankingStats.GetHitCountByPoints)
                .ToList();
        }

        // OrderBy is stable, and CompareRanking ends with the name, so only rows with equal names
        // can keep their input order.
        var ordered = tempList
            .OrderBy(r => r, Comparer<PlayerStandingRow>.Create(
                (left, right) => CompareRanking(left, right, tieBreakPointValues)))
            .ToList();

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Rows.Clear();
            int rank = 1;
            PlayerStandingRow? lastRow = null;
            int placeRank = 0;
            foreach (var r in ordered)
            {
                // Rows share a rank only when SameRanking holds, that is, when total, matchday
                // points and every tie-break count are equal; a different name alone does not
                // split a tie.
                if (lastRow == null || !SameRanking(lastRow, r, tieBreakPointValues))
                {
                    placeRank = rank;
                    r.Place = $"{placeRank}.";
                }
                else
                {
                    r.Place = string.Empty;
                }

                r.Rank = placeRank;
                lastRow = r;
                Rows.Add(r);
                rank++;
            }
        }).Task.ConfigureAwait(false);

        // Clearing the cache makes the next overall load read the points settings again.
        _preparedTotalSettings = null;
    }

    /// <summary>
    /// Adds up the prize money from tips, the big jackpot and the small jackpot for each player,
    /// matched by name without regard to case in the current culture, not by id; a player with no
    /// entries gets 0.
    /// </summary>
    public async Task LoadWinningsAsync(CancellationToken ct = default)
    {
        Title = "Gewinne";
        TableWidth = 600;

        var players = await _playerRepository.GetAllAsync().ConfigureAwait(false);
        var preisList = await _preisgeldRepository.GetAllAsync(ct).ConfigureAwait(false);
        // All prize sources are loaded once, before the loop over players.
        var bigJackpot = await _jackpotRepository.GetBigJackpotAsync(ct).ConfigureAwait(false);
        var smallJackpot = await _jackpotRepository.GetSmallJackpotAsync(ct).ConfigureAwait(false);

        var tempList = new List<PlayerStandingRow>();

        foreach (var p in players)
        {
            ct.ThrowIfCancellationRequested();
            var name = p.Name ?? string.Empty;

            var tippsGeld = preisList
                .Where(x => string.Equals(x.Mitspieler, name, StringComparison.CurrentCultureIgnoreCase))
                .Sum(x => x.Geld);

            var jackpotGeld = bigJackpot
                .Where(x => string.Equals(x.Mitspieler, name, StringComparison.CurrentCultureIgnoreCase))
                .Sum(x => x.Geld);

            var dailyJackpotGeld = smallJackpot
                .Where(x => string.Equals(x.Mitspieler, name, StringComparison.CurrentCultureIgnoreCase))
                .Sum(x => x.Geld);

            var total = tippsGeld + jackpotGeld + dailyJackpotGeld;

            tempList.Add(new PlayerStandingRow
            {
                PlayerId = p.Id ?? 0,
                Name = name,
                IsSelectedTipper = ShouldHighlight(p.Id),
                TipperColor = p.Color,
                PrizeFromTips = tippsGeld,
                PrizeFromJackpot = jackpotGeld,
                PrizeFromDailyJackpot = dailyJackpotGeld,
                PrizeTotal = total
            });
        }

        var ordered = tempList
            .OrderByDescending(r => r.PrizeTotal)
            .ThenBy(r => r.Name)
            .ToList();

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Rows.Clear();
            int rank = 1;
            double? lastPrizeTotal = null;
            int placeRank = 0;
            foreach (var r in ordered)
            {
                // Prize totals are compared by exact double equality to decide whether two rows
                // share a rank.
                if (lastPrizeTotal == null || r.PrizeTotal != lastPrizeTotal.Value)
                {
                    placeRank = rank;
                    r.Place = $"{placeRank}.";
                }
                else
                {
                    r.Place = string.Empty;
                }

                r.Rank = placeRank;
                lastPrizeTotal = r.PrizeTotal;
                Rows.Add(r);
                rank++;
            }
        }).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// A row is highlighted only when the user setting is on and the id matches the chosen tipper;
    /// a player without an id is never highlighted.
    /// </summary>
    private static bool ShouldHighlight(int? playerId)
    {
        return App.UserSettings.HighlightSelectedTipper
            && playerId.HasValue
            && playerId.Value == App.UserSettings.SelectedTipperId;
    }

    /// <summary>
    /// Orders rows by total descending, then matchday points descending, then each tie-break hit
    /// count descending in settings order, then name ascending without regard to case. Comparing
    /// right against left reverses the order, so with left total 50 and right total 48 the call
    /// 48.CompareTo(50) gives -1 and left comes first.
    /// </summary>
    private static int CompareRanking(
        PlayerStandingRow left,
        PlayerStandingRow right,
        IReadOnlyList<int> tieBreakPointValues)
    {
        var result = right.TotalPoints.CompareTo(left.TotalPoints);
        if (result != 0)
            return result;

        result = right.Points.CompareTo(left.Points);
        if (result != 0)
            return result;

        foreach (var punkte in tieBreakPointValues)
        {
            result = right.RankingStats.GetHitCountByPoints(punkte)
                .CompareTo(left.RankingStats.GetHitCountByPoints(punkte));
            if (result != 0)
                return result;
        }

        return StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
    }

    /// <summary>
    /// Checks the same keys as CompareRanking except the name, so the shared ranks match the sort
    /// order.
    /// </summary>
    private static bool SameRanking(
        PlayerStandingRow left,
        PlayerStandingRow right,
        IReadOnlyList<int> tieBreakPointValues)
    {
        if (left.TotalPoints != right.TotalPoints || left.Points != right.Points)
            return false;

        return tieBreakPointValues.All(punkte =>
            left.RankingStats.GetHitCountByPoints(punkte) ==
            right.RankingStats.GetHitCountByPoints(punkte));
    }

    /// <summary>
    /// One row type serves all four tables; each load fills only the fields its table shows, and
    /// the rest keep their defaults.
    /// </summary>
    public class PlayerStandingRow
    {
        public int PlayerId { get; init; }
        /// <summary>
        /// Rank is set on every row, while Place text is set only on the first row of a tie group.
        /// </summary>
        public int Rank { get; set; }
        public string Place { get; set; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public bool IsSelectedTipper { get; init; }
        public string TipperColor { get; init; } = string.Empty;
        public int Points { get; init; }
        public int ExtraPoints { get; init; }
        public int TotalPoints { get; set; }
        public int TipsPlayed { get; init; }
        /// <summary>
        /// Defaults to a new instance, so tie-break lookups have an object to call when no stats
        /// were set.
        /// </summary>
        public PlayerRankingStats RankingStats { get; init; } = new();
        /// <summary>
        /// Filled only by the overall table load; the other tables leave it empty.
        /// </summary>
        public IReadOnlyList<int> TieBreakCounts { get; set; } = Array.Empty<int>();
        public double PrizeTotal { get; set; }
        public double PrizeFromTips { get; set; }
        public double PrizeFromJackpot { get; set; }
        public double PrizeFromDailyJackpot { get; set; }
    }
}
