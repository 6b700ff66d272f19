/*
 * Wraps domain matches, players and tips in bindable row and cell objects for a tipping grid.
 * TipMatchRow reads straight through its Match, so a caller that changes the match calls
 * RefreshMatch to update bound views. TipperTipCell copies a tip's values once and then raises its
 * own change notifications. TipperSection, TipMatchRowSection and TipperPointTotal group players,
 * per-match cells and point totals into collections a view can bind.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Domain.Entities;
namespace LigaTipper.UI.ViewModels;

public class TipMatchRow : ObservableObject
{
    public TipMatchRow(Match match)
    {
        Match = match;
    }

    public Match Match { get; }

    public string HomeTeam => Match.HomeTeam ?? string.Empty;
    public string AwayTeam => Match.AwayTeam ?? string.Empty;

    public int? HomeGoals => Match.HomeGoals;

    public int? AwayGoals => Match.AwayGoals;

    public ObservableCollection<TipperTipCell> TipperTips { get; } = new();

    /// <summary>
    /// The four properties read through Match and raise no notification themselves, so after Match
    /// changes this must be called for views to show the new names and goals.
    /// </summary>
    public void RefreshMatch()
    {
        OnPropertyChanged(nameof(HomeTeam));
        OnPropertyChanged(nameof(AwayTeam));
        OnPropertyChanged(nameof(HomeGoals));
        OnPropertyChanged(nameof(AwayGoals));
    }
}

public partial class TipperTipCell : ObservableObject
{
    /// <summary>
    /// A null tip leaves goals and points null, so a player without a tip still gets a cell.
    /// </summary>
    public TipperTipCell(Player player, PlayerTip? tip)
    {
        Player = player;
        HomeGoals = tip?.HomeGoals;
        AwayGoals = tip?.AwayGoals;
        Points = tip?.Points;
    }

    public Player Player { get; }

    [ObservableProperty]
    private int? _homeGoals;

    [ObservableProperty]
    private int? _awayGoals;

    [ObservableProperty]
    private int? _points;
}

public class TipperSection
{
    public ObservableCollection<Player> Players { get; } = new();
    public ObservableCollection<TipperPointTotal> TipperTotals { get; } = new();
    public ObservableCollection<TipMatchRowSection> Rows { get; } = new();

    public TipperSection(IEnumerable<Player> players)
    {
        foreach (var player in players)
            Players.Add(player);
    }
}

public class TipperPointTotal
{
    public TipperPointTotal(Player player, int points)
    {
        Player = player;
        Points = points;
    }

    public Player Player { get; }
    public int Points { get; }
}

public class TipMatchRowSection
{
    public TipMatchRowSection(TipMatchRow matchRow, IEnumerable<TipperTipCell> tips)
    {
        MatchRow = matchRow;
        foreach (var cell in tips)
            TipperTips.Add(cell);
    }

    public TipMatchRow MatchRow { get; }
    public ObservableCollection<TipperTipCell> TipperTips { get; } = new();
}
