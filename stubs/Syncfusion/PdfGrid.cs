// Stands in for Syncfusion.Pdf.Grid (Syncfusion is not served here). The grid lays out its header
// and rows as a table and draws them through PdfGraphics.
using System.Collections;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Grid;

public sealed class PdfBorders
{
    private static readonly PdfPen DefaultPen = new(PdfBrushes.Black, 0.5f);

    public PdfPen All
    {
        set
        {
            Left = value;
            Right = value;
            Top = value;
            Bottom = value;
        }
    }

    public PdfPen Left { get; set; } = DefaultPen;

    public PdfPen Right { get; set; } = DefaultPen;

    /// <summary>
    /// Top and Bottom can be set only through All in this stub, while Syncfusion's PdfBorders
    /// exposes them as public properties.
    /// </summary>
    internal PdfPen Top { get; set; } = DefaultPen;

    internal PdfPen Bottom { get; set; } = DefaultPen;
}

public sealed class PdfGridCellStyle
{
    public PdfStandardFont? Font { get; set; }

    public PdfSolidBrush? BackgroundBrush { get; set; }

    public PdfSolidBrush? TextBrush { get; set; }

    public PdfStringFormat? StringFormat { get; set; }

    public PdfPaddings? CellPadding { get; set; }

    public PdfBorders Borders { get; } = new();
}

public sealed class PdfGridStyle
{
    public PdfStandardFont? Font { get; set; }
}

public sealed class PdfGridCell
{
    public object? Value { get; set; }

    public int ColumnSpan { get; set; } = 1;

    public PdfGridCellStyle Style { get; } = new();
}

public sealed class PdfGridCellCollection : IEnumerable<PdfGridCell>
{
    private readonly List<PdfGridCell> _cells = new();

    internal PdfGridCellCollection(int count)
    {
        for (var i = 0; i < count; i++) _cells.Add(new PdfGridCell());
    }

    public PdfGridCell this[int index] => _cells[index];

    internal int Count => _cells.Count;

    public IEnumerator<PdfGridCell> GetEnumerator() => _cells.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PdfGridRow
{
    internal PdfGridRow(int columns)
    {
        Cells = new PdfGridCellCollection(columns);
    }

    public PdfGridCellCollection Cells { get; }

    /// <summary>
    /// 0 lets the row fit the text of its cells.
    /// </summary>
    public float Height { get; set; }
}

public sealed class PdfGridColumn
{
    /// <summary>
    /// 0 lets the column share what the other columns leave of the width.
    /// </summary>
    public float Width { get; set; }
}

public sealed class PdfGridColumnCollection
{
    private readonly List<PdfGridColumn> _columns = new();

    public PdfGridColumn this[int index] => _columns[index];

    internal int Count => _columns.Count;

    public void Add(int count)
    {
        for (var i = 0; i < count; i++) _columns.Add(new PdfGridColumn());
    }
}

public sealed class PdfGridHeaderCollection : IEnumerable<PdfGridRow>
{
    private readonly PdfGrid _grid;
    private readonly List<PdfGridRow> _rows = new();

    internal PdfGridHeaderCollection(PdfGrid grid)
    {
        _grid = grid;
    }

    public PdfGridRow this[int index] => _rows[index];

    public void Add(int count)
    {
        for (var i = 0; i < count; i++) _rows.Add(new PdfGridRow(_grid.Columns.Count));
    }

    /// <summary>
    /// Copies the style's font, brushes, format and padding, where set, onto every header cell.
    /// </summary>
    public void ApplyStyle(PdfGridCellStyle style)
    {
        foreach (var cell in _rows.SelectMany(x => x.Cells))
        {
            cell.Style.Font = style.Font ?? cell.Style.Font;
            cell.Style.BackgroundBrush = style.BackgroundBrush ?? cell.Style.BackgroundBrush;
            cell.Style.TextBrush = style.TextBrush ?? cell.Style.TextBrush;
            cell.Style.StringFormat = style.StringFormat ?? cell.Style.StringFormat;
            cell.Style.CellPadding = style.CellPadding ?? cell.Style.CellPadding;
        }
    }

    public IEnumerator<PdfGridRow> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PdfGridRowCollection : IEnumerable<PdfGridRow>
{
    private readonly PdfGrid _grid;
    private readonly List<PdfGridRow> _rows = new();

    internal PdfGridRowCollection(PdfGrid grid)
    {
        _grid = grid;
    }

    public PdfGridRow Add()
    {
        var row = new PdfGridRow(_grid.Columns.Count);
        _rows.Add(row);
        return row;
    }

    public IEnumerator<PdfGridRow> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PdfGrid
{
    private static readonly PdfPaddings DefaultPadding = new(2, 2, 1, 1);
    private static readonly PdfStringFormat DefaultFormat = new(PdfTextAlignment.Left, PdfVerticalAlignment.Top);

    public PdfGrid()
    {
        Headers = new PdfGridHeaderCollection(this);
        Rows = new PdfGridRowCollection(this);
    }

    public PdfGridColumnCollection Columns { get; } = new();

    public PdfGridHeaderCollection Headers { get; }

    public PdfGridRowCollection Rows { get; }

    public PdfGridStyle Style { get; } = new();

    public void Draw(PdfGraphics graphics, RectangleF bounds) => Draw(graphics, bounds.X, bounds.Y, bounds.Width);

    /// <summary>
    /// The grid may use the client width right of the location.
    /// </summary>
    public void Draw(PdfGraphics graphics, PointF location) => Draw(graphics, location.X, location.Y, graphics.ClientSize.Width - location.X);

    private void Draw(PdfGraphics graphics, float x, float y, float width)
    {
        // Columns without a width share what is left of the width.
        var widths = Enumerable.Range(0, Columns.Count).Select(i => Columns[i].Width).ToArray();
        var unset = widths.Count(w => w <= 0);
        var share = unset == 0 ? 0 : Math.Max(0, (width - widths.Sum()) / unset);
        widths = widths.Select(w => w > 0 ? w : share).ToArray();

        // A cell with ColumnSpan n covers n columns; the cells it covers are not drawn.
        var cells = new List<(PdfGridCell Cell, RectangleF Bounds)>();
        var top = y;
        foreach (var row in Headers.Concat(Rows))
        {
            var rowCells = new List<(PdfGridCell Cell, float X, float Width)>();
            for (var i = 0; i < row.Cells.Count; i += row.Cells[i].ColumnSpan)
            {
                var cell = row.Cells[i];
                rowCells.Add((cell, x + widths.Take(i).Sum(), widths.Skip(i).Take(cell.ColumnSpan).Sum()));
            }

            var height = row.Height > 0 ? row.Height : rowCells.Max(c => TextHeight(graphics, c.Cell, c.Width));
            cells.AddRange(rowCells.Select(c => (c.Cell, new RectangleF(c.X, top, c.Width, height))));
            top += height;
        }

        foreach (var (cell, bounds) in cells)
        {
            if (cell.Style.BackgroundBrush is { } background) graphics.FillRectangle(background, bounds);
            var padding = cell.Style.CellPadding ?? DefaultPadding;
            var content = new RectangleF(bounds.X + padding.Left, bounds.Y + padding.Top, bounds.Width - padding.Left - padding.Right, bounds.Height - padding.Top - padding.Bottom);
            graphics.DrawString(Text(cell), Font(cell), cell.Style.TextBrush ?? PdfBrushes.Black, content, cell.Style.StringFormat ?? DefaultFormat);
        }

        // Borders come last, so that no background covers a neighbour's line.
        foreach (var (cell, bounds) in cells)
        {
            var borders = cell.Style.Borders;
            var right = bounds.X + bounds.Width;
            var bottom = bounds.Y + bounds.Height;
            graphics.DrawLine(borders.Left, bounds.X, bounds.Y, bounds.X, bottom);
            graphics.DrawLine(borders.Top, bounds.X, bounds.Y, right, bounds.Y);
            graphics.DrawLine(borders.Right, right, bounds.Y, right, bottom);
            graphics.DrawLine(borders.Bottom, bounds.X, bottom, right, bottom);
        }
    }

    private float TextHeight(PdfGraphics graphics, PdfGridCell cell, float width)
    {
        var padding = cell.Style.CellPadding ?? DefaultPadding;
        var font = Font(cell);
        var lines = graphics.SplitLines(Text(cell), font, width - padding.Left - padding.Right, (cell.Style.StringFormat ?? DefaultFormat).WordWrap);
        return (lines.Count * font.LineHeight) + padding.Top + padding.Bottom;
    }

    private static string Text(PdfGridCell cell) => cell.Value?.ToString() ?? "";

    private PdfStandardFont Font(PdfGridCell cell) => cell.Style.Font ?? Style.Font ?? new PdfStandardFont(PdfFontFamily.Helvetica, 8);
}
