/*
 * Turns a bound color value into a frozen brush. An existing brush passes through unchanged, and a
 * decimal integer string is unpacked into RGB bytes. Any other string goes to WPF's
 * BrushConverter, and blank or unparsable input falls back to transparent.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace LigaTipper.UI.Converters;

/// <summary>
/// Wandelt Farbzeichenfolgen in WPF-Pinsel um.
/// </summary>
public class StringToBrushConverter : IValueConverter
{
    /// <summary>
    /// Konvertiert eine Farbzeichenfolge in einen eingefrorenen Solid-Pinsel.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is Brush brush) return brush;

        if (value is not string rgb || string.IsNullOrWhiteSpace(rgb)) return Brushes.Transparent;

        // The low byte is red, the next byte green and the third byte blue. So "255" yields pure
        // red, "16711680" (0xFF0000) yields pure blue, and bits above the third byte are ignored.
        if (uint.TryParse(rgb, NumberStyles.Integer, CultureInfo.InvariantCulture, out var packedRgb))
        {
            var color = Color.FromRgb(
                (byte)(packedRgb & 0xFF),
                (byte)((packedRgb >> 8) & 0xFF),
                (byte)((packedRgb >> 16) & 0xFF));
            var packedBrush = new SolidColorBrush(color);
            packedBrush.Freeze();
            return packedBrush;
        }

        try
        {
            // This path handles color names and hex forms such as "#FF0000". Freezing the brush
            // makes it unmodifiable so it can be shared across threads.
            if (new BrushConverter().ConvertFromString(rgb) is Brush namedBrush)
            {
                if (namedBrush.CanFreeze) namedBrush.Freeze();
                return namedBrush;
            }
        }
        catch (FormatException)
        {
            return Brushes.Transparent;
        }

        return Brushes.Transparent;
    }

    /// <summary>
    /// Dieser Konverter wird nur für Anzeige, nicht für TwoWay-Bindings verwendet.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
