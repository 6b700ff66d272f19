/*
 * Lets one player enter or edit score tips for the given matches of one matchday. After
 * construction, LoadAsync must be awaited to fill the grid, with one editable row per match
 * prefilled from the player's stored tips. Saving first validates every row and aborts on any bad
 * entry before anything is written. It then stores each tip with points cleared, recalculates
 * points for the matchday, runs the jackpot, special-tip and prize-money calculations in that
 * order, and closes with a true dialog result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;

namespace LigaTipper.UI.Views;

public partial class TipEntryWindow : Window
{
    private readonly ITipRepository _tipRepository;
    private readonly IPlayerPointsService _playerPointsService;
    private readonly ICalculateService _calculateService;
    private readonly Player _player;
    private readonly int _matchday;
    private readonly IReadOnlyList<Match> _matches;
    /// <summary>
    /// Serves as the grid's item source, so rows added later in LoadAsync appear in the grid
    /// without rebinding.
    /// </summary>
    private readonly ObservableCollection<TipEntryRow> _rows = new();

    public TipEntryWindow(
        ITipRepository tipRepository,
        IPlayerPointsService playerPointsService,
        ICalculateService calculateService,
        Player player,
        int matchday,
        IReadOnlyList<Match> matches)
    {
        InitializeComponent();
        _tipRepository = tipRepository;
        _playerPointsService = playerPointsService;
        _calculateService = calculateService;
        _player = player;
        _matchday = matchday;
        _matches = matches;
        Title = $"Tipps von {player.Name} für den {matchday}. Spieltag";
        TitleText.Text = Title;
        TipsGrid.ItemsSource = _rows;
    }

    public async Task LoadAsync()
    {
        var existingTips = await _tipRepository.GetTipsForPlayerAsync(_player.Id, _matchday);

        foreach (var match in _matches)
        {
            // A match with no stored tip yields null here, so both goal fields of its row start
            // empty.
            var tip = existingTips.FirstOrDefault(item => item.MatchId == match.MatchId);
            _rows.Add(new TipEntryRow
            {
                MatchId = match.MatchId ?? 0,
                HomeTeam = match.HomeTeam ?? string.Empty,
                AwayTeam = match.AwayTeam ?? string.Empty,
                HomeGoalsText = tip?.HomeGoals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                AwayGoalsText = tip?.AwayGoals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
            });
        }
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        var parsedRows = new List<(TipEntryRow Row, int? HomeGoals, int? AwayGoals)>();
        foreach (var row in _rows)
        {
            // All rows are parsed before any write, so a single invalid field leaves every stored
            // tip untouched.
            if (!TryParseGoals(row.HomeGoalsText, out var homeGoals) ||
                !TryParseGoals(row.AwayGoalsText, out var awayGoals))
            {
                MessageBox.Show("Bitte nur nichtnegative ganze Zahlen oder leere Felder eingeben.", "Ungültiger Tipp", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            parsedRows.Add((row, homeGoals, awayGoals));
        }

        try
        {
            foreach (var parsedRow in parsedRows)
            {
                await _tipRepository.AddOrUpdateTipAsync(new PlayerTip
                {
                    MatchId = parsedRow.Row.MatchId,
                    PlayerId = _player.Id!.Value,
                    HomeGoals = parsedRow.HomeGoals,
                    AwayGoals = parsedRow.AwayGoals,
                    Points = null
                });
            }

            await _playerPointsService.CalculatePointsForAllPlayersAsync(_matchday);
            await _calculateService.BigJackpotAsync();
            await _calculateService.SmallJackpotAsync();
            await _calculateService.SpecialTippsAsync();
            await _calculateService.PrizeMoneyAsync();

            // Only reached when every save and calculation succeeded; on an exception the window
            // stays open for another attempt.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Die Tipps konnten nicht gespeichert werden: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static bool TryParseGoals(string value, out int? goals)
    {
        // An empty or whitespace-only field counts as valid and means no tip, saved as null goals.
        if (string.IsNullOrWhiteSpace(value))
        {
            goals = null;
            return true;
        }

        // NumberStyles.None rejects signs, surrounding whitespace and separators, so "-1", " 3"
        // and "1,000" fail, while "07" parses as 7; a number too large for int also fails.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedGoals) &&
            parsedGoals >= 0)
        {
            goals = parsedGoals;
            return true;
        }

        goals = null;
        return false;
    }

    /// <summary>
    /// Match data is init-only, while the two goal texts have setters so the grid can edit them.
    /// </summary>
    private sealed class TipEntryRow
    {
        public int MatchId { get; init; }

        public string HomeTeam { get; init; } = string.Empty;

        public string AwayTeam { get; init; } = string.Empty;

        public string HomeGoalsText { get; set; } = string.Empty;

        public string AwayGoalsText { get; set; } = string.Empty;
    }
}
