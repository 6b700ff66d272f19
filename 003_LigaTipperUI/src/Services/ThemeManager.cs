/*
 * Switches the application's colour scheme at run time by writing colours and brushes into the
 * application-wide resource dictionary. A scheme id is first normalized against the Schemes list,
 * then mapped to a private Palette record of eight colours, and ApplyTheme copies those colours
 * into fixed resource keys. Nothing is cached: each call builds new brush objects and replaces the
 * previous entries, so the last call wins.
 */
using System.Windows;
using System.Windows.Media;

namespace LigaTipper.UI.Services;

/// <summary>
/// Pairs the id that NormalizeSchemeId and GetPalette match against with a German display name.
/// </summary>
public sealed record ColorSchemeOption(string Id, string Name);

public static class ThemeManager
{
    /// <summary>
    /// Order matters: the first entry is the fallback NormalizeSchemeId returns for any unknown id,
    /// so inserting a scheme ahead of it changes the default.
    /// </summary>
    public static IReadOnlyList<ColorSchemeOption> Schemes { get; } =
    [
        new ColorSchemeOption("Turquoise", "Türkis (Standard)"),
        new ColorSchemeOption("Blue", "Blau"),
        new ColorSchemeOption("Green", "Grün"),
        new ColorSchemeOption("Purple", "Lila"),
        new ColorSchemeOption("Red", "Dunkelrot"),
        new ColorSchemeOption("Orange", "Orange")
    ];

    /// <summary>
    /// Returns the canonical spelling of a known id, matched case-insensitively, or else the first
    /// scheme's id. For example "blue" becomes "Blue", while "Pink" or null become "Turquoise".
    /// </summary>
    public static string NormalizeSchemeId(string schemeId) =>
        Schemes.Any(scheme => string.Equals(scheme.Id, schemeId, StringComparison.OrdinalIgnoreCase))
            ? Schemes.First(scheme => string.Equals(scheme.Id, schemeId, StringComparison.OrdinalIgnoreCase)).Id
            : Schemes[0].Id;

    /// <summary>
    /// Requires a running WPF Application, since Application.Current is dereferenced without a
    /// check. When useBackgroundGradient is false, the gradient end colour is set equal to the
    /// start colour and the window background becomes a solid brush, so both forms of the
    /// background agree.
    /// </summary>
    public static void ApplyTheme(string schemeId, bool useBackgroundGradient = true)
    {
        var palette = GetPalette(NormalizeSchemeId(schemeId));
        var resources = System.Windows.Application.Current.Resources;

        resources["ThemeGradientStartColor"] = palette.GradientStart;
        resources["ThemeGradientEndColor"] = useBackgroundGradient ? palette.GradientEnd : palette.GradientStart;
        resources["ThemeHeaderBrush"] = new SolidColorBrush(palette.GradientStart);
        resources["ThemeAccentBrush"] = new SolidColorBrush(palette.Accent);
        resources["ThemeAccentHoverBrush"] = new SolidColorBrush(palette.AccentHover);
        resources["ThemeAccentBorderBrush"] = new SolidColorBrush(palette.AccentBorder);
        resources["ThemeSelectionBackgroundBrush"] = new SolidColorBrush(palette.SelectionBackground);
        resources["ThemeSelectionForegroundBrush"] = new SolidColorBrush(palette.SelectionForeground);
        resources["ThemeTabSelectedBackgroundBrush"] = new SolidColorBrush(palette.TabSelectedBackground);

        // The gradient runs from the top edge (0,0) to the bottom edge (0,1) in the brush's
        // default coordinates relative to the element's bounds, giving a vertical fade from
        // GradientStart to GradientEnd.
        resources["MainWindowBackground"] = useBackgroundGradient
            ? new LinearGradientBrush(
                palette.GradientStart, palette.GradientEnd,
                new Point(0, 0),
                new Point(0, 1))
            : new SolidColorBrush(palette.GradientStart);
    }

    /// <summary>
    /// Matches ordinally and case-sensitively, so it must receive a normalized id: an unnormalized
    /// "blue" would fall through to the default arm, which serves "Turquoise" and anything else.
    /// Every palette uses the same partly transparent white for TabSelectedBackground.
    /// </summary>
    private static Palette GetPalette(string schemeId) => schemeId switch
    {
        "Blue" => new(
            GradientStart: Color.FromRgb(36, 61, 115),
            GradientEnd: Color.FromRgb(87, 120, 176),
            Accent: Color.FromRgb(47, 79, 145),
            AccentHover: Color.FromRgb(35, 61, 116),
            AccentBorder: Color.FromRgb(166, 189, 232),
            SelectionBackground: Color.FromRgb(217, 229, 250),
            SelectionForeground: Color.FromRgb(32, 56, 101),
            TabSelectedBackground: Color.FromArgb(48, 255, 255, 255)),

        "Green" => new(
            GradientStart: Color.FromRgb(31, 100, 75),
            GradientEnd: Color.FromRgb(99, 169, 127),
            Accent: Color.FromRgb(43, 117, 86),
            AccentHover: Color.FromRgb(28, 92, 67),
            AccentBorder: Color.FromRgb(156, 208, 178),
            SelectionBackground: Color.FromRgb(217, 240, 225),
            SelectionForeground: Color.FromRgb(26, 76, 57),
            TabSelectedBackground: Color.FromArgb(48, 255, 255, 255)),

        "Purple" => new(
            GradientStart: Color.FromRgb(104, 54, 105),
            GradientEnd: Color.FromRgb(168, 112, 164),
            Accent: Color.FromRgb(120, 67, 121),
            AccentHover: Color.FromRgb(96, 50, 97),
            AccentBorder: Color.FromRgb(208, 165, 206),
            SelectionBackground: Color.FromRgb(240, 222, 239),
            SelectionForeground: Color.FromRgb(80, 42, 81),
            TabSelectedBackground: Color.FromArgb(48, 255, 255, 255)),

        "Red" => new(
            GradientStart: Color.FromRgb(120, 47, 59),
            GradientEnd: Color.FromRgb(197, 112, 120),
            Accent: Color.FromRgb(139, 52, 66),
            AccentHover: Color.FromRgb(108, 39, 51),
            AccentBorder: Color.FromRgb(216, 160, 166),
            SelectionBackground: Color.FromRgb(243, 222, 225),
            SelectionForeground: Color.FromRgb(92, 34, 44),
            TabSelectedBackground: Color.FromArgb(48, 255, 255, 255)),

        "Orange" => new(
            GradientStart: Color.FromRgb(169, 72, 18),
            GradientEnd: Color.FromRgb(233, 145, 69),
            Accent: Color.FromRgb(185, 80, 18),
            AccentHover: Color.FromRgb(145, 61, 14),
            AccentBorder: Color.FromRgb(232, 176, 130),
            SelectionBackground: Color.FromRgb(248, 230, 216),
            SelectionForeground: Color.FromRgb(111, 48, 11),
            TabSelectedBackground: Color.FromArgb(48, 255, 255, 255)),

        _ => new(
            GradientStart: Color.FromRgb(33, 147, 176),
            GradientEnd: Color.FromRgb(109, 213, 237),
            Accent: Color.FromRgb(33, 131, 154),
            AccentHover: Color.FromRgb(23, 111, 131),
            AccentBorder: Color.FromRgb(140, 203, 216),
            SelectionBackground: Color.FromRgb(214, 239, 244),
            SelectionForeground: Color.FromRgb(22, 95, 112),
            TabSelectedBackground: Color.FromArgb(48, 255, 255, 255))
    };

    /// <summary>
    /// Colours of one scheme. ApplyTheme maps each to one or more resource keys, reusing
    /// GradientStart for the header brush and the solid background.
    /// </summary>
    private sealed record Palette(
        Color GradientStart,
        Color GradientEnd,
        Color Accent,
        Color AccentHover,
        Color AccentBorder,
        Color SelectionBackground,
        Color SelectionForeground,
        Color TabSelectedBackground);
}
