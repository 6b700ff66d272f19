/*
 * Computes a fixed standings-table height from the row count, the available dashboard height and
 * the title height. The natural height grows per row and is capped by the space left below the
 * title. The parameter selects the grid height or the border height, which is 4 taller.
 */
using System.Globalization;
using System.Windows.Data;

namespace LigaTipper.UI.Converters;

/// <summary>
/// Berechnet feste Tabellenmaße anhand der vorhandenen Zeilen sowie der verfügbaren Dashboard-Höhe.
/// </summary>
public class StandingTableSizeConverter : IMultiValueConverter
{
    private const double HeaderHeight = 30;
    private const double RowHeight = 24;
    private const double BorderAndMarginHeight = 14;
    private const double TitleMarginBottom = 8;

    /// <summary>
    /// Gibt entweder die Grid- oder Border-Höhe der Tabelle zurück.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-int row count counts as zero and negative counts are clamped to zero. A
        // missing or non-finite available height disables the cap.
        var rowCount = values.Length > 0 && values[0] is int rows ? Math.Max(0, rows) : 0;
        var availableHeight = values.Length > 1 && values[1] is double height && double.IsFinite(height)
            ? height
            : double.PositiveInfinity;
        var titleHeight = values.Length > 2 && values[2] is double title ? title : 0;

        var gridHeight = HeaderHeight + rowCount * RowHeight;
        if (double.IsFinite(availableHeight) && availableHeight > 0)
        {
            var maximumGridHeight = availableHeight - titleHeight - TitleMarginBottom;
            // Example: 10 rows give 30 + 240 = 270. With 200 available and a title of 20, the cap
            // is 200 - 20 - 8 - 14 = 158, so the grid height is 158 and the border height is 162.
            gridHeight = Math.Min(gridHeight, Math.Max(0, maximumGridHeight - BorderAndMarginHeight));
        }

        return parameter?.ToString() switch
        {
            "GridHeight" => gridHeight,
            "BorderHeight" => gridHeight + 4,
            _ => throw new ArgumentOutOfRangeException(nameof(parameter), parameter, "Unknown standing table size.")
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
