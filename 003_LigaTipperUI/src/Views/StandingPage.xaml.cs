/*
 * Shows one standings DataGrid whose visible columns switch between four views: current matchday,
 * matchday totals, overall totals with tie-break counts, and winnings. Each toolbar click
 * highlights its button, hides every optional column, shows that view's set and then awaits the
 * view model's matching load method. For the totals view, the tie-break columns are rebuilt from
 * the view model's point values before the view mode is set, so the fresh columns get made
 * visible. Left clicks on rows are swallowed, and leftover cell selections are cleared.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LigaTipper.UI.ViewModels;

namespace LigaTipper.UI.Views;

public partial class StandingPage : Page
{
    private readonly StandingViewModel _vm;
    /// <summary>
    /// Columns created at run time for tie-break counts; kept here so SetViewMode can hide or show
    /// them and ConfigureTieBreakColumns can remove them before rebuilding.
    /// </summary>
    private readonly List<DataGridColumn> _tieBreakColumns = [];

    public StandingPage(StandingViewModel vm)
    {
        InitializeComponent();
        // Verhindert die individuelle Zellauswahl
        StandingGrid.PreviewMouseLeftButtonDown += StandingGrid_PreviewMouseLeftButtonDown;
        
        _vm = vm;
        DataContext = _vm;

        Loaded += StandingPage_Loaded;
    }

    /// <summary>
    /// Clears any cell selection that still arises despite the mouse handler, so the grid never
    /// shows selected cells.
    /// </summary>
    private void StandingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is DataGrid grid && grid.SelectedCells.Count > 0)
        {
            grid.UnselectAllCells();
        }
    }

    // Diese Methode stoppt das Ereignis, wenn in eine Zeile geklickt wird
    private static void StandingGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            var source = e.OriginalSource as DependencyObject;
            // A source that is not a DependencyObject cannot be traced to a row, so the click
            // passes through unchanged.
            if (source == null) return;

            // Suchen: Liegt der Klick in einer Zeile?
            if (ItemsControl.ContainerFromElement(grid, source) is DataGridRow)
            {
                // Wir stoppen die Auswahl durch den Klick
                e.Handled = true;
            }
        }
    }
    
    /// <summary>
    /// Opens on the matchday view with the same three steps as CurrentMatchdayButton_Click.
    /// </summary>
    private async void StandingPage_Loaded(object sender, RoutedEventArgs e)
    {
        SetViewMode(ViewMode.Matchday);
        SetActiveButton(CurrentMatchdayButton);
        await _vm.LoadMatchdayAsync();
    }

    private async void MatchdayTotalButton_Click(object sender, RoutedEventArgs e)
    {
        SetViewMode(ViewMode.MatchdayTotals);
        SetActiveButton(MatchdayTotalButton);
        await _vm.LoadMatchdaysAsync();
    }

    private async void CurrentMatchdayButton_Click(object sender, RoutedEventArgs e)
    {
        SetViewMode(ViewMode.Matchday);
        SetActiveButton(CurrentMatchdayButton);
        await _vm.LoadMatchdayAsync();
    }
    
    /// <summary>
    /// Order matters here: PrepareTotalsViewAsync must finish so TieBreakPointValues is current
    /// before the columns are built, and ConfigureTieBreakColumns must run before SetViewMode,
    /// because new columns start collapsed and only SetViewMode makes them visible.
    /// </summary>
    private async void TotalsButton_Click(object sender, RoutedEventArgs e)
    {
        SetActiveButton(TotalButton);
        await _vm.PrepareTotalsViewAsync();
        ConfigureTieBreakColumns();
        SetViewMode(ViewMode.TotalWithExtras);
        await _vm.LoadTotalsWithExtrasAsync();
    }

    private async void WinningsButton_Click(object sender, RoutedEventArgs e)
    {
        SetViewMode(ViewMode.Winnings);
        SetActiveButton(WinningsButton);
        await _vm.LoadWinningsAsync();
    }
    
    private void SetActiveButton(Button activeButton)
    {
        // All four buttons are reset to a transparent background with a faint white border (alpha
        // 64 of 255); the active one then gets a light white fill (alpha 48) and a solid white
        // border.
        var buttons = new[] { CurrentMatchdayButton, MatchdayTotalButton, TotalButton, WinningsButton };

        foreach (var btn in buttons)
        {
            btn.Background = Brushes.Transparent;
            btn.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        }

        // Aktiver Button: heller Glass-Look
        activeButton.Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
        activeButton.BorderBrush = Brushes.White;
    }
    
    /// <summary>
    /// Every optional column is collapsed first, so each case lists only what it shows and anything
    /// it leaves out stays hidden; Matchday and MatchdayTotals show the same single column.
    /// </summary>
    private void SetViewMode(ViewMode mode)
    {
        // Reset aller dynamischen Spalten
        PointsColumn.Visibility = Visibility.Collapsed;
        TipPointsColumn.Visibility = Visibility.Collapsed;
        ExtraPointsColumn.Visibility = Visibility.Collapsed;
        foreach (var col in _tieBreakColumns)
        {
            col.Visibility = Visibility.Collapsed;
        }
        TotalPointsColumn.Visibility = Visibility.Collapsed;
        PrizeTotalColumn.Visibility = Visibility.Collapsed;
        PrizeTipsColumn.Visibility = Visibility.Collapsed;
        PrizeJackpotColumn.Visibility = Visibility.Collapsed;
        PrizeDailyJackpotColumn.Visibility = Visibility.Collapsed;

        switch (mode)
        {
            case ViewMode.Matchday:
                PointsColumn.Visibility = Visibility.Visible;
                break;

            case ViewMode.MatchdayTotals:
                PointsColumn.Visibility = Visibility.Visible;
                break;

            case ViewMode.TotalWithExtras:
                TotalPointsColumn.Visibility = Visibility.Visible;
                TipPointsColumn.Visibility = Visibility.Visible;
                ExtraPointsColumn.Visibility = Visibility.Visible;
                foreach (var col in _tieBreakColumns)
                {
                    col.Visibility = Visibility.Visible;
                }
                break;

            case ViewMode.Winnings:
                PrizeDailyJackpotColumn.Visibility = Visibility.Visible;
                PrizeJackpotColumn.Visibility = Visibility.Visible;
                PrizeTipsColumn.Visibility = Visibility.Visible;
                PrizeTotalColumn.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// Removes the previous tie-break columns from both the grid and the list, then inserts one
    /// column per point value directly after ExtraPointsColumn. Example: values [3, 2, 1] give
    /// headers "3er", "2er", "1er" at ExtraPoints index + 1, + 2, + 3, bound to TieBreakCounts[0],
    /// [1], [2]. An empty list leaves no tie-break columns.
    /// </summary>
    private void ConfigureTieBreakColumns()
    {
        foreach (var col in _tieBreakColumns)
        {
            StandingGrid.Columns.Remove(col);
        }
        _tieBreakColumns.Clear();

        var insertIndex = StandingGrid.Columns.IndexOf(ExtraPointsColumn) + 1;
        var pointValues = _vm.TieBreakPointValues;

        for (var i = 0; i < pointValues.Count; i++)
        {
            var points = pointValues[i];
            // The binding index i ties each column to the matching position in every row's
            // TieBreakCounts, so both lists must share the order of TieBreakPointValues.
            var column = new DataGridTextColumn
            {
                Header = $"{points}er",
                Width = 76,
                Binding = new Binding($"TieBreakCounts[{i}]"),
                ElementStyle = new Style(typeof(TextBlock)),
                Visibility = Visibility.Collapsed
            };
            column.ElementStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
            column.HeaderStyle = new Style(typeof(DataGridColumnHeader));
            column.HeaderStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            column.HeaderStyle.Setters.Add(new Setter(MinHeightProperty, 30d));
            column.HeaderStyle.Setters.Add(new Setter(ToolTipProperty, $"Anzahl der Treffer mit {points} Punkten"));

            // Incrementing after each insert keeps the columns in the same order as the point
            // values.
            StandingGrid.Columns.Insert(insertIndex++, column);
            _tieBreakColumns.Add(column);
        }
    }
    
    private enum ViewMode
    {
        Matchday,
        MatchdayTotals,
        TotalWithExtras,
        Winnings
    }
}
