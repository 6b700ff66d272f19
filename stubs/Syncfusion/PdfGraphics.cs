// Stands in for Syncfusion.Pdf.Graphics (Syncfusion is not served here). Text, brushes and pens
// hand on to PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics;

public enum PdfFontFamily
{
    Helvetica
}

/// <summary>
/// Only Regular and Bold exist here, while Syncfusion's PdfFontStyle also has Italic, Underline and
/// Strikeout.
/// </summary>
public enum PdfFontStyle
{
    Regular,
    Bold
}

public enum PdfTextAlignment
{
    Left,
    Center,
    Right
}

public enum PdfVerticalAlignment
{
    Top,
    Middle,
    Bottom
}

public enum PdfWordWrapType
{
    Word,
    None
}

public sealed class PdfStandardFont
{
    // Helvetica is drawn with the first of these families that is installed: Arial on Windows,
    // Liberation Sans or DejaVu Sans on Linux.
    private static readonly Lazy<string> HelveticaFamily = new(() => new[] { "Arial", "Liberation Sans", "DejaVu Sans" }
        .First(family => new FontResolver { NullIfFontNotFound = true }.ResolveTypeface(family, false, false) != null));

    public PdfStandardFont(PdfFontFamily fontFamily, float size)
        : this(fontFamily, size, PdfFontStyle.Regular)
    {
    }

    /// <summary>
    /// The fontFamily argument is ignored here, and the text is drawn through PdfSharpCore in an
    /// installed system font. In Syncfusion, PdfStandardFont selects one of the standard PDF fonts
    /// by its family.
    /// </summary>
    public PdfStandardFont(PdfFontFamily fontFamily, float size, PdfFontStyle style)
    {
        XFont = new XFont(HelveticaFamily.Value, size, style == PdfFontStyle.Bold ? XFontStyle.Bold : XFontStyle.Regular);
    }

    internal XFont XFont { get; }

    internal float LineHeight => (float)XFont.GetHeight();
}

public readonly struct PdfColor
{
    public PdfColor(byte red, byte green, byte blue)
        : this(255, red, green, blue)
    {
    }

    private PdfColor(byte alpha, byte red, byte green, byte blue)
    {
        XColor = XColor.FromArgb(alpha, red, green, blue);
    }

    internal static PdfColor Transparent => new(0, 0, 0, 0);

    internal XColor XColor { get; }
}

public sealed class PdfSolidBrush
{
    public PdfSolidBrush(PdfColor color)
    {
        Color = color;
    }

    internal PdfColor Color { get; }
}

public static class PdfBrushes
{
    public static PdfSolidBrush Black => new(new PdfColor(0, 0, 0));
}

public sealed class PdfPen
{
    public PdfPen(PdfSolidBrush brush, float width)
    {
        Color = brush.Color;
        Width = width;
    }

    internal PdfColor Color { get; }

    internal float Width { get; }
}

public static class PdfPens
{
    public static PdfPen Transparent => new(new PdfSolidBrush(PdfColor.Transparent), 1);
}

public sealed class PdfStringFormat
{
    public PdfStringFormat(PdfTextAlignment alignment, PdfVerticalAlignment lineAlignment)
    {
        Alignment = alignment;
        LineAlignment = lineAlignment;
    }

    public PdfWordWrapType WordWrap { get; set; } = PdfWordWrapType.Word;

    internal PdfTextAlignment Alignment { get; }

    internal PdfVerticalAlignment LineAlignment { get; }
}

public sealed class PdfPaddings
{
    public PdfPaddings(float left, float right, float top, float bottom)
    {
        Left = left;
        Right = right;
        Top = top;
        Bottom = bottom;
    }

    internal float Left { get; }

    internal float Right { get; }

    internal float Top { get; }

    internal float Bottom { get; }
}

public sealed class PdfGraphics
{
    private readonly XGraphics _graphics;

    internal PdfGraphics(XGraphics graphics, float margin, SizeF clientSize)
    {
        _graphics = graphics;
        _graphics.TranslateTransform(margin, margin);
        ClientSize = clientSize;
    }

    internal SizeF ClientSize { get; }

    public void DrawString(string s, PdfStandardFont font, PdfSolidBrush brush, RectangleF layoutRectangle, PdfStringFormat format)
    {
        var lines = SplitLines(s, font, layoutRectangle.Width, format.WordWrap);
        var textHeight = lines.Count * font.LineHeight;
        var top = format.LineAlignment switch
        {
            PdfVerticalAlignment.Middle => layoutRectangle.Y + (layoutRectangle.Height - textHeight) / 2,
            PdfVerticalAlignment.Bottom => layoutRectangle.Y + layoutRectangle.Height - textHeight,
            _ => layoutRectangle.Y
        };
        var lineFormat = new XStringFormat
        {
            Alignment = format.Alignment switch
            {
                PdfTextAlignment.Center => XStringAlignment.Center,
                PdfTextAlignment.Right => XStringAlignment.Far,
                _ => XStringAlignment.Near
            },
            LineAlignment = XLineAlignment.Near
        };
        var textBrush = new XSolidBrush(brush.Color.XColor);
        // Text that does not fit is cut at the rectangle.
        var state = _graphics.Save();
        _graphics.IntersectClip(new XRect(layoutRectangle.X, layoutRectangle.Y, layoutRectangle.Width, layoutRectangle.Height));
        for (var i = 0; i < lines.Count; i++)
        {
            var lineRectangle = new XRect(layoutRectangle.X, top + (i * font.LineHeight), layoutRectangle.Width, font.LineHeight);
            _graphics.DrawString(lines[i], font.XFont, textBrush, lineRectangle, lineFormat);
        }

        _graphics.Restore(state);
    }

    /// <summary>
    /// Breaks the text at spaces so that each line fits the width; a single word wider than the
    /// width keeps its own line. With PdfWordWrapType.None the text stays on one line.
    /// </summary>
    internal List<string> SplitLines(string text, PdfStandardFont font, float width, PdfWordWrapType wordWrap)
    {
        if (wordWrap == PdfWordWrapType.None) return new List<string> { text };
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && _graphics.MeasureString(candidate, font.XFont).Width > width)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = candidate;
            }
        }

        lines.Add(line);
        return lines;
    }

    internal void FillRectangle(PdfSolidBrush brush, RectangleF rectangle)
        => _graphics.DrawRectangle(new XSolidBrush(brush.Color.XColor), rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

    /// <summary>
    /// A transparent pen draws nothing.
    /// </summary>
    internal void DrawLine(PdfPen pen, float x1, float y1, float x2, float y2)
    {
        if (pen.Color.XColor.A == 0) return;
        _graphics.DrawLine(new XPen(pen.Color.XColor, pen.Width), x1, y1, x2, y2);
    }

    /// <summary>
    /// PdfSharpCore writes the page's drawing into the document when its graphics are disposed.
    /// </summary>
    internal void Close() => _graphics.Dispose();
}
