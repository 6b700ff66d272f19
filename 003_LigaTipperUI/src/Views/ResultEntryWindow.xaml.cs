/*
 * Builds one editable row per supplied match, keeping the goals as text, and shows the rows in the
 * results grid. Saving checks every row before changing anything, then writes the goals and match
 * points into each Match and stores it. After that it runs the player-points and calculation
 * services for the matchday. The dialog result is set to true only when all of these steps
 * succeed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
namespace LigaTipper.UI.Views;

/// <summary>
/// Modal dialog for entering the results of a matchday's matches.
/// Saving stores every match, then recalculates player points, jackpots, special tipps and prize money.
/// </summary>
public partial class ResultEntryWindow : Window
{
    private readonly IMatchRepository _matchRepository;
    private readonly IPlayerPointsService _playerPointsService;
    private readonly ICalculateService _calculateService;
    private readonly int _matchday;
    /// <summary>
    /// Rows keep the raw goal text, so entries are parsed only when saving.
    /// </summary>
    private readonly ObservableCollection<ResultEntryRow> _rows = new();

    public ResultEntryWindow(
        IMatchRepository matchRepository,
        IPlayerPointsService playerPointsService,
        ICalculateService calculateService,
        int matchday,
        IReadOnlyList<Match> matches)
    {
        InitializeComponent();
        _matchRepository = matchRepository;
        _playerPointsService = playerPointsService;
        _calculateService = calculateService;
        _matchday = matchday;
        Title = $"Ergebnisse für den {matchday}. Spieltag";
        TitleText.Text = Title;
        ResultsGrid.ItemsSource = _rows;

        foreach (var match in matches)
            _rows.Add(new ResultEntryRow
            {
                Match = match,
                HomeTeam = match.HomeTeam ?? string.Empty,
                AwayTeam = match.AwayTeam ?? string.Empty,
                HomeGoalsText = match.HomeGoals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                AwayGoalsText = match.AwayGoals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
            });
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Everything is parsed first so that one invalid row stops the save before any match is
        // modified or stored.
        var updates = new List<(ResultEntryRow Row, int? Home, int? Away)>();
        foreach (var row in _rows)
        {
            // For example "2" and "" gives 2 and null, which is rejected, while "" and "" gives
            // null and null, which is accepted and clears the result.
            if (!TryParseGoals(row.HomeGoalsText, out var home) || !TryParseGoals(row.AwayGoalsText, out var away) || home.HasValue != away.HasValue)
            {
                MessageBox.Show("Bitte je Spiel beide nichtnegativen Tore oder beide Felder leer eingeben.", "Ungültiges Ergebnis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            updates.Add((row, home, away));
        }
        try
        {
            foreach (var update in updates)
            {
                update.Row.Match.HomeGoals = update.Home;
                update.Row.Match.AwayGoals = update.Away;
                (update.Row.Match.HomePoints, update.Row.Match.AwayPoints) = update.Home.HasValue && update.Away.HasValue
                    ? MatchPoints.Calculate(update.Home.Value, update.Away.Value)
                    : default;
                // Matches are stored one at a time, so a failure leaves earlier matches stored and
                // the in-memory matches already changed. The catch shows the error and leaves the
                // dialog open.
                await _matchRepository.UpdateAsync(update.Row.Match);
            }
            // Recalculation starts only after every match is stored, and runs in this order.
            await _playerPointsService.CalculatePointsForAllPlayersAsync(_matchday);
            await _calculateService.BigJackpotAsync();
            await _calculateService.SmallJackpotAsync();
            await _calculateService.SpecialTippsAsync();
            await _calculateService.PrizeMoneyAsync();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Die Ergebnisse konnten nicht vollständig gespeichert werden: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A blank value means "no result" and succeeds with null. NumberStyles.None rejects signs and
    /// surrounding whitespace, so "-1" and " 3" fail while "03" gives 3. Values too large for int
    /// also fail.
    /// </summary>
    private static bool TryParseGoals(string value, out int? goals)
    {
        if (string.IsNullOrWhiteSpace(value)) { goals = null; return true; }
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0)
        { goals = parsed; return true; }
        goals = null;
        return false;
    }

    private sealed class ResultEntryRow
    {
        public required Match Match { get; init; }
        public string HomeTeam { get; init; } = string.Empty;
        public string AwayTeam { get; init; } = string.Empty;
        public string HomeGoalsText { get; set; } = string.Empty;
        public string AwayGoalsText { get; set; } = string.Empty;
    }
}
