/*
 * Renders a WPF statistics page that shows one panel at a time and draws a per-player history
 * chart on a canvas. The constructor binds the view model and caps the statistics tables' height
 * whenever certain panels resize. Once the page has loaded, it waits for the data, adjusts the
 * point columns, opens the overview panel and draws the chart. Each tab button calls SetView,
 * which hides every other panel and highlights its own button. DrawChart clears the canvas and
 * rebuilds the whole chart from the view model each time it runs.
 */
using LigaTipper.UI.ViewModels;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LigaTipper.UI.Views;

public partial class StatisticPage : Page
{
    /// <summary>
    /// Shared by the column setup, the scoring-point selection and the chart, which reads players,
    /// matchdays and the chosen metric from it.
    /// </summary>
    private readonly StatisticViewModel _vm;
    /// <summary>
    /// Holds the highlighted scoring-point button. These buttons are not in SetView's fixed button
    /// list, so this reference is the only way to reset their style later.
    /// </summary>
    private Button? _activePointButton;
    public StatisticPage(StatisticViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        foreach (var view in new FrameworkElement[] { WinnerLoserView, PointValueView, MissingTipsView, HomeAwayHitView, BoldTipsView })
        {
            // The height cap depends on the panel's actual height, so it is recalculated on every
            // resize.
            view.SizeChanged += (_, _) => ConstrainStatisticsTables(view);
        }
        Loaded += async (_, _) =>
        {
            // The columns and the chart need the loaded data, such as ScoringPointValues, so this
            // load must finish first.
            await _vm.LoadAsync(default);
            ConfigurePointColumns();
            SetView(OverviewView, OverviewButton);
            DrawChart();
        };
    }
    private void ConfigurePointColumns()
    {
        foreach (var column in OverviewGrid.Columns) ConfigurePointColumn(column, false);
        foreach (var column in TeamPointsGrid.Columns) ConfigurePointColumn(column, true);
    }
    private void ConfigurePointColumn(DataGridColumn column, bool keepZero)
    {
        // Only headers of the form "<integer>er" count; for example, "3er" gives 3. Any other
        // header leaves the column unchanged.
        if (column.Header is not string header || !header.EndsWith("er", StringComparison.Ordinal)
            || !int.TryParse(header[..^2], out var points))
            return;
        // The && binds tighter than ||. A "0er" column therefore stays visible in the team grid
        // even when 0 is not a scoring value; any other column shows only if its value is scored.
        column.Visibility = keepZero && points == 0 || _vm.ScoringPointValues.Contains(points)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ScoringPointButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must hold a boxed int. A string tag such as "3" does not match, and the click is
        // ignored.
        if (sender is not Button { Tag: int points } button) return;
        _vm.SelectScoringPoint(points);
        // Passing true makes SetView remember this button so its highlight can be cleared on the
        // next switch.
        SetView(PointValueView, button, true);
    }
    private void OverviewButton_Click(object sender, RoutedEventArgs e) => SetView(OverviewView, OverviewButton);
    private void ResultsButton_Click(object sender, RoutedEventArgs e) => SetView(ResultView, ResultsButton);
    private void WinnersButton_Click(object sender, RoutedEventArgs e) => SetView(WinnerLoserView, WinnersButton);
    /// <summary>
    /// The chart is redrawn because DrawChart returns early while the canvas is below 100 pixels,
    /// which includes a collapsed canvas.
    /// </summary>
    private void HistoryButton_Click(object sender, RoutedEventArgs e) { SetView(HistoryView, HistoryButton); DrawChart(); }
    private void PlayerStatisticsButton_Click(object sender, RoutedEventArgs e) => SetView(PlayerStatisticsView, PlayerStatisticsButton);
    private void MissingTipsButton_Click(object sender, RoutedEventArgs e) => SetView(MissingTipsView, MissingTipsButton);
    private void HomeAwayHitButton_Click(object sender, RoutedEventArgs e) => SetView(HomeAwayHitView, HomeAwayHitButton);
    private void BoldTipsButton_Click(object sender, RoutedEventArgs e) => SetView(BoldTipsView, BoldTipsButton);

    private void SetView(UIElement activeView, Button activeButton, bool isPointButton = false)
    {
        foreach (var view in new UIElement[] { OverviewView, ResultView, WinnerLoserView, HistoryView,
            PlayerStatisticsView, PointValueView, MissingTipsView, HomeAwayHitView, BoldTipsView })
            view.Visibility = ReferenceEquals(view, activeView) ? Visibility.Visible : Visibility.Collapsed;
        // Deferred to Loaded priority so layout has run and the panel that just became visible
        // reports a real ActualHeight.
        Dispatcher.BeginInvoke(() => ConstrainStatisticsTables(activeView),
            DispatcherPriority.Loaded);

        // Resets the previous scoring-point button, which the loop below does not cover.
        if (_activePointButton is not null)
        {
            _activePointButton.Background = Brushes.Transparent;
            _activePointButton.BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        }
        _activePointButton = isPointButton ? activeButton : null;
        foreach (var button in new[] { OverviewButton, ResultsButton, WinnersButton, HistoryButton,
            PlayerStatisticsButton, MissingTipsButton, HomeAwayHitButton, BoldTipsButton })
        {
            button.Background = Brushes.Transparent;
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        }
        // Set after the reset loop so that the active button keeps the highlight.
        activeButton.Background = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
        activeButton.BorderBrush = Brushes.White;
    }

    private static void ConstrainStatisticsTables(DependencyObject view)
    {
        // Collapsed panels report 0 height, so they are skipped; the negated comparison also
        // rejects NaN.
        if (view is not FrameworkElement element || !(element.ActualHeight > 0)) return;

        // Leaves 150 pixels for the rest of the panel, with a floor of 120. A height of 600 gives
        // 450, and a height of 200 gives 120.
        var maxTableHeight = Math.Max(120, element.ActualHeight - 150);
        ConstrainStatisticsTablesRecursive(element, maxTableHeight);
    }

    private static void ConstrainStatisticsTablesRecursive(DependencyObject parent, double maxTableHeight)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Only grids whose vertical scrolling is not disabled get the cap. The recursion still
            // descends into every child, including grids.
            if (child is DataGrid { VerticalScrollBarVisibility: not ScrollBarVisibility.Disabled } table)
                table.MaxHeight = maxTableHeight;
            ConstrainStatisticsTablesRecursive(child, maxTableHeight);
        }
    }

    private void ChartMetric_Checked(object sender, RoutedEventArgs e)
    {
        // The metric changes only for a string Tag, but the chart is redrawn either way.
        if (sender is RadioButton { Tag: string metric }) _vm.ChartMetric = metric;
        DrawChart();
    }
    private void ChartPlayer_Checked(object sender, RoutedEventArgs e) => DrawChart();
    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

    private void DrawChart()
    {
        // The size check runs before Clear, so a canvas that is too small keeps its previous
        // drawing.
        if (ChartCanvas.ActualWidth < 100 || ChartCanvas.ActualHeight < 100) return;
        ChartCanvas.Children.Clear();

        var width = ChartCanvas.ActualWidth;
        var height = ChartCanvas.ActualHeight;
        // The 30-pixel left margin holds the 25-pixel-wide axis labels, and the bottom margin
        // holds the matchday labels.
        const double left = 30, right = 10, top = 12, bottom = 24;
        var plotWidth = width - left - right;
        var plotHeight = height - top - bottom;
        if (plotWidth <= 0 || plotHeight <= 0) return;

        // Any metric other than the two named ones falls through to PlacementPoints. Players with
        // no values are dropped from the series.
        var activeSeries = _vm.Players
            .Where(player => player.IsVisible)
            .Select(player => new
            {
                Player = player,
                Values = _vm.ChartMetric switch
                {
                    "Punkteschnitt" => player.AveragePoints,
                    "Gesamtpunktzahl" => player.TotalPoints,
                    _ => player.PlacementPoints
                }
            })
            .Where(item => item.Values.Count > 0)
            .ToList();
        var totalDays = _vm.Matchdays.Count;
        var allValues = activeSeries.SelectMany(item => item.Values).ToList();
        var isPlace = _vm.ChartMetric == "Platzierung";
        // Placement runs from 1 to the number of players. Other metrics start at 0, or lower if a
        // value is negative, and max is at least min+1 so the span is never zero. For example,
        // values 3 and 12 give 0..12, and no values give 0..1.
        var minValue = isPlace ? 1 : Math.Min(0, allValues.DefaultIfEmpty(0).Min());
        var maxValue = isPlace ? Math.Max(1, _vm.Players.Count) : Math.Max(minValue + 1, allValues.DefaultIfEmpty(1).Max());

        // With fewer than 20 ranks, each rank gets its own grid line, with rank 1 at the top. For
        // 4 players, the ratio is (rank-1)/3, which puts rank 4 on the bottom line.
        if (isPlace && maxValue < 20)
        {
            for (var rank = (int)minValue; rank <= (int)maxValue; rank++)
            {
                var ratio = (rank - minValue) / Math.Max(1, maxValue - minValue);
                var y = top + ratio * plotHeight;
                AddLine(left, y, left + plotWidth, y, Brushes.Gray, rank == 1 || rank == (int)maxValue ? 1.5 : 0.6);
                AddLabel(rank.ToString(CultureInfo.CurrentCulture), 0, y - 8, 25, 16, TextAlignment.Right);
            }
        }
        else
        {
            // Otherwise six lines sit at fifths of the height. For the range 0..12, the labels
            // from top to bottom are 12, 9.6, 7.2, 4.8, 2.4 and 0; placement labels instead run
            // from 1 at the top down to max.
            for (var i = 0; i <= 5; i++)
            {
                var y = top + plotHeight * i / 5;
                AddLine(left, y, left + plotWidth, y, Brushes.Gray, i == 5 ? 1.5 : 0.6);
                var value = isPlace ? 1 + (maxValue - 1) * i / 5 : maxValue - (maxValue - minValue) * i / 5;
                AddLabel(value.ToString(isPlace ? "0" : "0.#", CultureInfo.CurrentCulture), 0, y - 8, 25, 16, TextAlignment.Right);
            }
        }
        for (var day = 0; day < totalDays; day++)
        {
            // Matchdays are spaced evenly across the plot. With a single matchday, every x sits on
            // the left edge.
            var x = left + (totalDays <= 1 ? 0 : plotWidth * day / (totalDays - 1));
            AddLine(x, top, x, top + plotHeight, Brushes.Gray, 0.6);
            AddLabel(_vm.Matchdays[day].ToString(CultureInfo.CurrentCulture), x - 12, top + plotHeight + 3, 24, 18, TextAlignment.Center);
        }

        Point ToPoint(int index, double value)
        {
            var x = left + (totalDays <= 1 ? 0 : plotWidth * index / (totalDays - 1));
            // Placement is plotted top-down, so rank 1 is highest, while other metrics put the
            // largest value at the top. Clamp keeps outlying values inside the plot.
            var ratio = isPlace ? (value - minValue) / Math.Max(1, maxValue - minValue) : (maxValue - value) / Math.Max(1, maxValue - minValue);
            return new Point(x, top + Math.Clamp(ratio, 0, 1) * plotHeight);
        }

        foreach (var item in activeSeries)
        {
            // A series with one value is drawn as a dot instead of a line.
            if (item.Values.Count == 1)
            {
                var point = ToPoint(0, item.Values[0]);
                var size = item.Player.IsSelectedTipper ? 10 : 7;
                var ellipse = new Ellipse { Width = size, Height = size, Fill = ToBrush(item.Player.Color) };
                // Centres the dot. Because size/2 is integer division, a size of 7 gives an offset
                // of 3.
                Canvas.SetLeft(ellipse, point.X - size / 2);
                Canvas.SetTop(ellipse, point.Y - size / 2);
                ChartCanvas.Children.Add(ellipse);
                continue;
            }
            if (item.Values.Count == 0) continue;
            var polyline = new Polyline
            {
                Stroke = ToBrush(item.Player.Color),
                StrokeThickness = item.Player.IsSelectedTipper ? 3.5 : 2.2,
                Points = new PointCollection(item.Values.Select((value, index) => ToPoint(index, value)))
            };
            ChartCanvas.Children.Add(polyline);
        }
    }

    private void AddLine(double x1, double y1, double x2, double y2, Brush brush, double thickness)
    {
        // Grid lines do not take part in hit testing, so they never catch mouse input.
        ChartCanvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = thickness, IsHitTestVisible = false });
    }

    private void AddLabel(string text, double x, double y, double width, double height, TextAlignment alignment)
    {
        var label = new TextBlock { Text = text, Width = width, Height = height, FontSize = 11, Foreground = Brushes.Black, TextAlignment = alignment, IsHitTestVisible = false };
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
        ChartCanvas.Children.Add(label);
    }

    private static Brush ToBrush(string colorText)
    {
        // A plain integer is read as packed BGR, with red in the low byte. So 255 gives pure red,
        // and 16711680 gives pure blue.
        if (uint.TryParse(colorText, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var bgr))
            return new SolidColorBrush(Color.FromRgb(
                (byte)(bgr & 0xFF), (byte)((bgr >> 8) & 0xFF), (byte)((bgr >> 16) & 0xFF)));
        // Any other text goes through BrushConverter, for example a colour name or a "#RRGGBB"
        // value. If conversion fails, DodgerBlue is used.
        try { return (Brush)new BrushConverter().ConvertFromString(colorText); }
        catch { return Brushes.DodgerBlue; }
    }
}
