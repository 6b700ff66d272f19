using System.Windows;
using System.Windows.Controls;
using LigaTipper.Domain.Entities;

namespace LigaTipper.UI.Views;

public partial class ExtraTipsDialog : Window
{
    /// <summary>
    /// The round names CalculateService scores, in order of their points: the index times two
    /// gives the cup points, so "keine" is 0 and "Pokalsieger" is 12.
    /// </summary>
    private static readonly string[] CupRounds = ["keine", "1. Runde", "Achtelfinale", "Viertelfinale", "Halbfinale", "Finale", "Pokalsieger"];

    private readonly ExtraTip _tip;
    private readonly List<TeamNameOption> _teamOptions;

    public ExtraTipsDialog(string playerName, ExtraTip tip, IEnumerable<TeamNameOption> teams)
    {
        InitializeComponent();
        _tip = tip;
        Title = $"Saison-Tipps von {playerName}";
        TitleText.Text = Title;

        // The empty first entry clears a pick. A stored name missing from the team list is added
        // as it is, so saving without touching that box keeps it.
        _teamOptions = [new TeamNameOption { DisplayName = "–" }, .. teams];
        foreach (var storedName in new[] { tip.Champion, tip.Place2, tip.Place3, tip.Place4, tip.Place5, tip.Relegated1, tip.Relegated2, tip.Relegated3, tip.CupWinner })
        {
            if (!string.IsNullOrWhiteSpace(storedName) && FindTeam(storedName) is null)
                _teamOptions.Add(new TeamNameOption { InternalName = storedName, DisplayName = storedName });
        }

        SelectTeam(ChampionBox, tip.Champion);
        SelectTeam(Place2Box, tip.Place2);
        SelectTeam(Place3Box, tip.Place3);
        SelectTeam(Place4Box, tip.Place4);
        SelectTeam(Place5Box, tip.Place5);
        SelectTeam(Relegated1Box, tip.Relegated1);
        SelectTeam(Relegated2Box, tip.Relegated2);
        SelectTeam(Relegated3Box, tip.Relegated3);
        SelectTeam(CupWinnerBox, tip.CupWinner);

        // An unknown or missing round scores nothing, so it shows as "keine".
        CupRoundBox.ItemsSource = CupRounds;
        CupRoundBox.SelectedIndex = Math.Max(0, Array.IndexOf(CupRounds, tip.CupRound?.Trim()));
    }

    /// <summary>
    /// Set only when the dialog is confirmed. Team picks hold internal names, and an empty pick is
    /// null.
    /// </summary>
    public ExtraTip? UpdatedTip { get; private set; }

    private TeamNameOption? FindTeam(string? internalName)
    {
        // Case is ignored, as ExtraTipsPage does when it matches team names.
        return _teamOptions.FirstOrDefault(team => string.Equals(team.InternalName, internalName ?? string.Empty, StringComparison.CurrentCultureIgnoreCase));
    }

    private void SelectTeam(ComboBox box, string? internalName)
    {
        box.ItemsSource = _teamOptions;
        box.SelectedItem = FindTeam(internalName);
    }

    private static string? SelectedTeam(ComboBox box)
    {
        return box.SelectedItem is TeamNameOption { InternalName: { Length: > 0 } internalName } ? internalName : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        UpdatedTip = new ExtraTip
        {
            PlayerId = _tip.PlayerId,
            Champion = SelectedTeam(ChampionBox),
            Place2 = SelectedTeam(Place2Box),
            Place3 = SelectedTeam(Place3Box),
            Place4 = SelectedTeam(Place4Box),
            Place5 = SelectedTeam(Place5Box),
            Relegated1 = SelectedTeam(Relegated1Box),
            Relegated2 = SelectedTeam(Relegated2Box),
            Relegated3 = SelectedTeam(Relegated3Box),
            CupWinner = SelectedTeam(CupWinnerBox),
            CupRound = CupRounds[CupRoundBox.SelectedIndex],
            CupPoints = CupRoundBox.SelectedIndex * 2,
            TotalPoints = _tip.TotalPoints
        };
        DialogResult = true;
    }
}
