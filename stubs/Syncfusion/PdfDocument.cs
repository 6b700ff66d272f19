// Stands in for Syncfusion.Pdf (Syncfusion is not served here). Documents and pages hand on to
// PdfSharpCore.
using PdfSharpCore.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using PdfSharpDocument = PdfSharpCore.Pdf.PdfDocument;

namespace Syncfusion.Pdf;

public enum PdfPageOrientation
{
    Portrait,
    Landscape
}

public static class PdfPageSize
{
    public static SizeF A4 => new(595, 842);
}

public sealed class PdfMargins
{
    public float All { get; set; }
}

public sealed class PdfPageSettings
{
    public SizeF Size { get; set; } = PdfPageSize.A4;

    public PdfPageOrientation Orientation { get; set; }

    public PdfMargins Margins { get; } = new();
}

public sealed class PdfDocument : IDisposable
{
    private readonly PdfSharpDocument _document = new();
    private readonly List<PdfPage> _pages = new();

    public PdfDocument()
    {
        Pages = new PdfPageCollection(this);
    }

    public PdfPageSettings PageSettings { get; } = new();

    public PdfPageCollection Pages { get; }

    public void Save(Stream stream)
    {
        foreach (var page in _pages) page.Graphics.Close();
        _document.Save(stream, false);
    }

    public void Dispose() => _document.Dispose();

    internal PdfPage AddPage()
    {
        // The orientation decides which side of the page size is the longer one.
        var size = PageSettings.Size;
        var landscape = PageSettings.Orientation == PdfPageOrientation.Landscape;
        var width = landscape ? Math.Max(size.Width, size.Height) : Math.Min(size.Width, size.Height);
        var height = landscape ? Math.Min(size.Width, size.Height) : Math.Max(size.Width, size.Height);
        var margin = PageSettings.Margins.All;

        var inner = _document.AddPage();
        inner.Width = XUnit.FromPoint(width);
        inner.Height = XUnit.FromPoint(height);
        var page = new PdfPage(new PdfGraphics(XGraphics.FromPdfPage(inner), margin, new SizeF(width - 2 * margin, height - 2 * margin)));
        _pages.Add(page);
        return page;
    }
}

public sealed class PdfPageCollection
{
    private readonly PdfDocument _document;

    internal PdfPageCollection(PdfDocument document)
    {
        _document = document;
    }

    public PdfPage Add() => _document.AddPage();
}

public sealed class PdfPage
{
    internal PdfPage(PdfGraphics graphics)
    {
        Graphics = graphics;
    }

    /// <summary>
    /// Draws with the origin at the top left margin corner.
    /// </summary>
    public PdfGraphics Graphics { get; }

    /// <summary>
    /// The page size less the margins.
    /// </summary>
    public SizeF GetClientSize() => Graphics.ClientSize;
}
