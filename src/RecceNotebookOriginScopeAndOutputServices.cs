/*
 * Derives SHA-256 scope keys from a project fingerprint and a classification identity, and renders
 * notebook pages as PNG images, PDF files or printed pages. Each output path goes through
 * CreateArrangedPage, which builds a page visual at its logical size and forces layout outside any
 * window. RenderPagePng rasterizes that visual. ExportPdf adds one PDF page per notebook page and
 * draws that page's PNG over it. Print passes a paginator that scales each arranged page into the
 * printer's printable area.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Security.Cryptography;

namespace RecceNotesPcViewerEditor;

internal static class RecceNotebookOriginScopeService
{
    // Bump when the scope-key derivation changes. The key hashes the whole
    // trimmed project fingerprint.
    internal const int ScopeVersion = 1;

    internal static string BuildScopeKey(string? projectFingerprint)
    {
        // A missing or blank fingerprint yields one fixed key, so every such project shares the
        // same "unavailable" scope.
        if (string.IsNullOrWhiteSpace(projectFingerprint)) return $"notebook-origin:v{ScopeVersion}:unavailable";
        // Trimming makes " abc " and "abc" hash to the same key.
        var fingerprint = projectFingerprint.Trim();
        // Lowercase hex of the 32-byte digest gives a 64-character suffix.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).ToLowerInvariant();
        return $"notebook-origin:v{ScopeVersion}:{hash}";
    }

    internal static string BuildScopeLabel(string? rallyName, string scopeKey)
    {
        var rally = string.IsNullOrWhiteSpace(rallyName) ? "Rally" : rallyName.Trim();
        // Takes the text after the last colon, which for keys from BuildScopeKey is the hash or
        // "unavailable".
        var suffix = scopeKey.Split(':').LastOrDefault() ?? scopeKey;
        // Keeps at most the first 10 characters, so "unavailable" shows as "unavailabl".
        var label = suffix.Length <= 10 ? suffix : suffix[..10];
        return rally + " · origem local " + label;
    }

    // Deliberately SEPARATE from BuildScopeKey: the key namespaces the derived
    // state by both the source scope and the classification identity.
    internal static string BuildCompositionScopeKey(string sourceScopeKey, string classificationIdentity)
    {
        // Hashes the pipe-joined pair, so a change to either part gives a different key; the
        // "notebook-composition" prefix keeps these apart from origin keys.
        var material = sourceScopeKey + "|" + classificationIdentity;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        return $"notebook-composition:v{ScopeVersion}:{hash}";
    }
}


internal static class RecceNotebookOutputService
{
    internal static Type RendererType => typeof(RecceNotebookPageVisual);
    internal static string RendererContractId => "RecceNotebookPageVisual/v29-side-band-fields";

    internal static byte[] RenderPagePng(RecceNotebookDocument document, int pageIndex, double dpi = 180)
    {
        ArgumentNullException.ThrowIfNull(document);
        // DPI is forced into 96–600 before sizing the bitmap.
        dpi = Math.Clamp(dpi, 96, 600);
        var visual = CreateArrangedPage(document, pageIndex);
        var size = visual.LogicalPageSize;
        // Logical units are 1/96 inch, so pixels scale by dpi/96; a 793.7-wide page at 180 DPI
        // gives ceil(1488.2) = 1489 pixels. Max(1) keeps the bitmap from having a zero dimension.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(size.Width * dpi / 96d));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(size.Height * dpi / 96d));
        // RenderTargetBitmap takes the Pbgra32 pixel format.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    internal static void ExportPdf(string path, RecceNotebookDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        using var pdf = new PdfDocument();
        pdf.Info.Title = "Caderno - " + document.Source.ClassificationName;
        pdf.Info.Author = "RecceEditor";
        pdf.Info.Subject = "Caderno RecceNotes";
        pdf.Info.Creator = "RecceEditor " + AppVersionService.GetVersionForApi();
        for (var index = 0; index < document.TotalPages; index++)
        {
            var page = pdf.AddPage();
            // Any paper size other than A5 falls back to A4.
            page.Size = document.Settings.PaperSize == RecceNotebookPaperSize.A5 ? PdfSharp.PageSize.A5 : PdfSharp.PageSize.A4;
            page.Orientation = document.Settings.Orientation == RecceNotebookOrientation.Portrait ? PdfSharp.PageOrientation.Portrait : PdfSharp.PageOrientation.Landscape;
            using var graphics = XGraphics.FromPdfPage(page);
            // Each page is rasterized at 200 DPI and stretched over the whole PDF page, so it
            // fills the page whatever the visual's aspect ratio.
            using var imageStream = new MemoryStream(RenderPagePng(document, index, 200), writable: false);
            using var image = XImage.FromStream(imageStream);
            graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
        }
        pdf.Save(path);
    }

    internal static void Print(Window owner, RecceNotebookDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var dialog = new System.Windows.Controls.PrintDialog();
        // Cancelling the dialog returns without printing.
        if (dialog.ShowDialog() != true) return;
        var paginator = new RecceNotebookDocumentPaginator(document, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(paginator, "Caderno - " + document.Source.ClassificationName);
    }

    internal static RecceNotebookPageVisual CreateArrangedPage(RecceNotebookDocument document, int pageIndex)
    {
        var visual = new RecceNotebookPageVisual(document, pageIndex);
        var size = visual.LogicalPageSize;
        // Setting Width and Height and running Measure, Arrange and UpdateLayout gives the visual
        // a layout even though it is never shown in a window. Without these steps the render would
        // have no layout to draw.
        visual.Width = size.Width;
        visual.Height = size.Height;
        visual.Measure(size);
        visual.Arrange(new Rect(new Point(0, 0), size));
        visual.UpdateLayout();
        return visual;
    }

    private sealed class RecceNotebookDocumentPaginator : DocumentPaginator
    {
        private readonly RecceNotebookDocument _document;
        private readonly Size _printableSize;

        internal RecceNotebookDocumentPaginator(RecceNotebookDocument document, double printableWidth, double printableHeight)
        {
            _document = document;
            var documentSize = document.Settings.Orientation == RecceNotebookOrientation.Portrait ? new Size(793.7, 1122.5) : new Size(1122.5, 793.7);
            // If the printer reports a non-finite or non-positive area, the fixed size for the
            // current orientation is used instead, with width and height swapped for landscape.
            _printableSize = new Size(double.IsFinite(printableWidth) && printableWidth > 0 ? printableWidth : documentSize.Width, double.IsFinite(printableHeight) && printableHeight > 0 ? printableHeight : documentSize.Height);
            PageSize = _printableSize;
        }
        public override bool IsPageCountValid => true;
        public override int PageCount => _document.TotalPages;
        public override IDocumentPaginatorSource? Source => null;
        public override Size PageSize { get; set; }
        public override DocumentPage GetPage(int pageNumber)
        {
            // Out-of-range page numbers return DocumentPage.Missing rather than throwing.
            if (pageNumber < 0 || pageNumber >= PageCount) return DocumentPage.Missing;
            var visual = CreateArrangedPage(_document, pageNumber);
            var logicalSize = visual.LogicalPageSize;
            // Picks the smaller of the two ratios so the whole page fits; for a 793.7×1122.5 page
            // in a 768×1056 area the scale is min(0.968, 0.941) = 0.941.
            var scale = Math.Min(_printableSize.Width / logicalSize.Width, _printableSize.Height / logicalSize.Height);
            var host = new Viewbox { Width = _printableSize.Width, Height = _printableSize.Height, Stretch = Stretch.Uniform, Child = visual };
            host.Measure(_printableSize);
            host.Arrange(new Rect(new Point(0, 0), _printableSize));
            host.UpdateLayout();
            var contentWidth = logicalSize.Width * scale;
            var contentHeight = logicalSize.Height * scale;
            // Centers the scaled content. With the numbers above the content is about 746.7 wide,
            // giving a left offset of about 10.7 and a top offset of 0. This rectangle is passed
            // as both the bleed box and the content box.
            var bleedBox = new Rect((_printableSize.Width - contentWidth) / 2, (_printableSize.Height - contentHeight) / 2, contentWidth, contentHeight);
            return new DocumentPage(host, _printableSize, bleedBox, bleedBox);
        }
    }
}
