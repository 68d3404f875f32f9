using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// One notebook page: the side band (rally, stage, profile, page n/N), then RowsPerPage rows whose
/// notes (up to three) share the row's width, each slot with columns 0 to 4. Each element is placed by its template item and shown by
/// the settings' Show flags. The row that needs the smallest text sets one font scale for every sheet.
/// </summary>
public sealed class RecceNotebookPageVisual : FrameworkElement
{
    private const double PageMargin = 24;
    private const double BandWidth = 72;
    private const double SlotGap = 12;
    private static readonly Typeface Regular = new("Segoe UI");
    private static readonly Typeface BoldFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly ConditionalWeakTable<RecceNotebookDocument, StrongBox<double>> GlobalScales = new();
    private readonly RecceNotebookDocument _document;
    private readonly int _pageIndex;

    public RecceNotebookPageVisual(RecceNotebookDocument document, int pageIndex)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        // The document must have at least one page. With TotalPages 0 the upper bound is -1, below
        // the lower, and Math.Clamp throws.
        _pageIndex = Math.Clamp(pageIndex, 0, document.TotalPages - 1);
    }

    /// <summary>
    /// The paper in 1/96 inch: A4 793.7 x 1122.5, A5 559.4 x 793.7, swapped for landscape.
    /// </summary>
    public Size LogicalPageSize
    {
        get
        {
            // Millimetres times 96/25.4: A4 210 mm gives 793.7 and 297 mm gives 1122.5; A5 148 mm
            // gives 559.4.
            var size = _document.Settings.PaperSize == RecceNotebookPaperSize.A5 ? new Size(559.4, 793.7) : new Size(793.7, 1122.5);
            return _document.Settings.Orientation == RecceNotebookOrientation.Landscape ? new Size(size.Height, size.Width) : size;
        }
    }

    /// <summary>
    /// True when the row holding the note needs no smaller font scale than the worst of all other
    /// rows of every sheet, so compiling it leaves the global scale as it is.
    /// </summary>
    public static bool CandidateRowFitsGlobalScale(RecceNotebookDocument composed, string noteId)
    {
        ArgumentNullException.ThrowIfNull(composed);
        // Page 0 is only a handle: RowsWithDistances and RowRatio cover every sheet, not just this
        // page.
        var page = new RecceNotebookPageVisual(composed, 0);
        var ratios = page.RowsWithDistances().Select(entry => (entry.Row, Ratio: page.RowRatio(entry.Row, entry.Distances))).ToList();
        var candidate = ratios.FindIndex(entry => entry.Row.Slots().Any(slot => slot.Note.Id.Equals(noteId, StringComparison.OrdinalIgnoreCase)));
        if (candidate < 0) return false;
        // With no other row, the candidate is compared against 1, the largest possible ratio.
        var others = ratios.Where((_, index) => index != candidate).Select(entry => entry.Ratio).DefaultIfEmpty(1d).Min();
        // The 1e-6 tolerance absorbs floating-point noise between ratios that are equal.
        return ratios[candidate].Ratio >= others - 1e-6;
    }

    protected override Size MeasureOverride(Size availableSize) => LogicalPageSize;

    protected override void OnRender(DrawingContext drawingContext)
    {
        var page = LogicalPageSize;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        drawingContext.DrawRectangle(Brushes.White, null, new Rect(page));
        DrawSideBand(drawingContext, page, pixelsPerDip);
        var area = RowArea();
        var rowHeight = area.Height / RowsPerPage;
        var linePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0xBD, 0xBD, 0xBD)), 0.8));
        drawingContext.DrawRectangle(null, linePen, area);
        for (var line = 1; line < RowsPerPage; line++)
            drawingContext.DrawLine(linePen, new Point(area.Left, area.Top + line * rowHeight), new Point(area.Right, area.Top + line * rowHeight));

        var all = RowsWithDistances().ToList();
        // Measured once per document, so exporting every page does not measure every row again.
        var scale = GlobalScales.GetValue(_document, _ => new StrongBox<double>(all.Select(entry => RowRatio(entry.Row, entry.Distances)).DefaultIfEmpty(1d).Min())).Value;
        // This is the index of this sheet's first row among all rows: with sheets of 6 and 6 rows,
        // page index 2 starts at 12.
        var first = _document.Sheets.Take(_pageIndex).Sum(sheet => sheet.Count);
        var sheet = _document.Sheets[_pageIndex];
        for (var index = 0; index < sheet.Count; index++)
        {
            var rowRect = new Rect(area.Left, area.Top + index * rowHeight, area.Width, rowHeight);
            foreach (var placement in PlaceRow(sheet[index], all[first + index].Distances, rowRect))
                Draw(drawingContext, placement, placement.FontSize * scale, pixelsPerDip);
        }
    }

    /// <summary>
    /// This is the same 4 to 8 range that Load applies.
    /// </summary>
    private int RowsPerPage => Math.Clamp(_document.Settings.RowsPerPage, 4, 8);

    private Rect RowArea()
    {
        var page = LogicalPageSize;
        var left = PageMargin + BandWidth + SlotGap;
        // A4 portrait: left = 24 + 72 + 12 = 108, width = 793.7 - 108 - 24 = 661.7, height =
        // 1122.5 - 48 = 1074.5. Both sizes are floored at 1 because a WPF Rect rejects negative
        // sizes.
        return new Rect(left, PageMargin, Math.Max(1, page.Width - left - PageMargin), Math.Max(1, page.Height - 2 * PageMargin));
    }

    /// <summary>
    /// Every row of every sheet with the distance each slot shows: its own, or with
    /// DistanceOnPreviousLine the next note's, so the distance stands on the line before its note.
    /// </summary>
    private IEnumerable<(RecceNotebookVisualRow Row, RecceNotebookDistanceCell?[] Distances)> RowsWithDistances()
    {
        var rows = _document.Sheets.SelectMany(sheet => sheet).ToList();
        var cells = rows.SelectMany(row => row.Slots()).Select(slot => slot.Distance).ToList();
        var onPreviousLine = _document.Settings.TemplateFor(RecceNotebookElement.Distance).DistanceOnPreviousLine;
        var position = 0;
        foreach (var row in rows)
        {
            var distances = new RecceNotebookDistanceCell?[row.Slots().Count()];
            for (var slot = 0; slot < distances.Length; slot++, position++)
                distances[slot] = onPreviousLine ? (position + 1 < cells.Count ? cells[position + 1] : null) : cells[position];
            yield return (row, distances);
        }
    }

    /// <summary>
    /// The font scale (at most 1) that lets every element of the row fit its box.
    /// </summary>
    private double RowRatio(RecceNotebookVisualRow row, RecceNotebookDistanceCell?[] distances)
    {
        var area = RowArea();
        // Only the row's size matters for the ratio, so the row is placed at top 0.
        return PlaceRow(row, distances, new Rect(area.Left, 0, area.Width, area.Height / RowsPerPage))
            .Select(placement =>
            {
                var (width, height) = Extent(placement, placement.FontSize, 1d);
                var fitted = RecceNotebookTextSizingService.FitUntrimmedFontSize(placement.FontSize, width, height, placement.Box.Width, placement.Box.Height);
                // The ratio is capped at 1, so the shared scale only ever shrinks text and never
                // enlarges it.
                return Math.Min(1d, fitted / placement.FontSize);
            })
            .DefaultIfEmpty(1d).Min();
    }

    private sealed record Placement(RecceNotebookTemplateItem Item, Rect Box, double FontSize, string Text, IReadOnlyList<RecceNotebookSymbolReference> Symbols);

    private IEnumerable<Placement> PlaceRow(RecceNotebookVisualRow row, RecceNotebookDistanceCell?[] distances, Rect rowRect)
    {
        var settings = _document.Settings;
        // The notes of a line share its width, so compiling a note narrows both slots of its line.
        var slots = row.Slots().ToList();
        var gap = SlotGap * settings.PresentationLayout.ColumnGapScale;
        var slotWidth = RecceNotebookTemplateGeometryService.SlotWidth(rowRect.Width, slots.Count, gap);
        for (var index = 0; index < slots.Count; index++)
        {
            var note = slots[index].Note;
            // Slot n starts n times (slot width + gap) from the row's left edge.
            var slot = new Rect(rowRect.Left + index * (slotWidth + gap), rowRect.Top, slotWidth, rowRect.Height);
            var distance = distances[index];
            var contents = new List<(RecceNotebookElement Element, bool Shown, string Text, IReadOnlyList<RecceNotebookSymbolReference> Symbols)>
            {
                (RecceNotebookElement.Start, note.IsStart && settings.ShowStart, FirstNonBlank(_document.Source.StartLabelText, "START"), []),
                (RecceNotebookElement.StartSymbol, note.IsStart && settings.ShowStartSymbol, string.Empty, note.Symbols),
                (RecceNotebookElement.Finish, note.IsFinish && settings.ShowFinish, FirstNonBlank(_document.Source.EndLabelText, "FINISH"), []),
                (RecceNotebookElement.FinishSymbol, note.IsFinish && settings.ShowFinishSymbol, string.Empty, note.Symbols),
                (RecceNotebookElement.Grade, !note.IsStart && !note.IsFinish && settings.ShowGrade, note.DirectionGrade, []),
                (RecceNotebookElement.Suffix1, settings.ShowSuffix1, note.Suffix1, SymbolsOf(note, 1)),
                (RecceNotebookElement.Suffix2, settings.ShowSuffix2, note.Suffix2, SymbolsOf(note, 2)),
                (RecceNotebookElement.Suffix3, settings.ShowSuffix3, note.Suffix3, SymbolsOf(note, 3)),
                (RecceNotebookElement.Distance, settings.ShowDistance && distance != null, distance?.Distance.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty, []),
                (RecceNotebookElement.AdditionalText, true, note.AdditionalText, [])
            };
            foreach (var (element, shown, rawText, symbols) in contents)
            {
                // A suffix that only names its symbol is drawn as the symbol, not twice.
                var text = symbols.Any(symbol => SameText(rawText, symbol.SourceId) || SameText(rawText, symbol.DisplayLabel) || SameText(rawText, symbol.FallbackText)) ? string.Empty : rawText.Trim();
                // A hidden element, or one left with neither text nor symbols, gets no placement
                // and so plays no part in the row's font scale.
                if (!shown || (text.Length == 0 && symbols.Count == 0)) continue;
                var item = settings.TemplateFor(element);
                var box = ElementBox(item, slot);
                var fontSize = RecceNotebookTextSizingService.ResolveElementFontSize(
                    RecceNotebookTemplateGeometryService.ScaleHeight(box.Height, item.ScalePercent), box.Height, item.Scale, slots.Count > 1, element == RecceNotebookElement.Distance);
                yield return new Placement(item, box, fontSize, text, symbols);
            }
        }
    }

    /// <summary>
    /// Flow items take their column (0-4) of the slot in their lane; anchored items are centred on
    /// AnchorX/AnchorY of the slot. VerticalOffset moves the box by up to half a lane.
    /// </summary>
    private static Rect ElementBox(RecceNotebookTemplateItem item, Rect slot)
    {
        // The slot has five equal columns and three lanes: Top 20 %, Middle 60 % and Bottom 20 %
        // of its height. In a slot 100 high the middle lane spans 20 to 80, and VerticalOffset 1
        // moves it down 30.
        var columnWidth = slot.Width / 5;
        var laneHeight = item.Lane == RecceNotebookLane.Middle ? slot.Height * 0.6 : slot.Height * 0.2;
        var laneTop = item.Lane switch
        {
            RecceNotebookLane.Top => slot.Top,
            RecceNotebookLane.Bottom => slot.Bottom - laneHeight,
            _ => slot.Top + slot.Height * 0.2
        } + Math.Clamp(item.VerticalOffset, -1, 1) * laneHeight / 2;
        if (item.PlacementMode == RecceNotebookPlacementMode.Anchored)
            return new Rect(slot.Left + item.AnchorX * slot.Width - columnWidth / 2, slot.Top + item.AnchorY * slot.Height - laneHeight / 2, columnWidth, laneHeight);
        // Column values outside 0 to 4 are clamped to the nearest edge column.
        var left = slot.Left + Math.Clamp(item.Column, 0, 4) * columnWidth + item.SpacingBefore;
        var width = RecceNotebookTemplateGeometryService.ContentFittedWidth(columnWidth - item.SpacingBefore - item.SpacingAfter, columnWidth);
        return new Rect(left, laneTop, width, laneHeight);
    }

    /// <summary>
    /// A suffix carries the symbols of its annotation slot; START and FINISH draw theirs as the
    /// start or finish symbol instead.
    /// </summary>
    private static IReadOnlyList<RecceNotebookSymbolReference> SymbolsOf(RecceNotebookNote note, int annotationIndex) =>
        note.IsStart || note.IsFinish ? [] : note.Symbols.Where(symbol => symbol.AnnotationIndex == annotationIndex).ToList();

    /// <summary>
    /// Symbols come first, each a square of 1.1 font sizes (its fallback text when it has no drawing),
    /// then the text.
    /// </summary>
    private static (double Width, double Height) Extent(Placement placement, double fontSize, double pixelsPerDip)
    {
        var width = 0d;
        var height = 0d;
        foreach (var symbol in placement.Symbols)
        {
            var symbolSize = SymbolSize(symbol, placement.Item, fontSize, pixelsPerDip);
            // The gap of 0.2 font sizes after each symbol must match the step in Draw, or the
            // measured extent and the drawn width diverge.
            width += symbolSize.Width + fontSize * 0.2;
            height = Math.Max(height, symbolSize.Height);
        }
        if (placement.Text.Length > 0)
        {
            var text = Text(placement.Text, fontSize, placement.Item, Brushes.Black, pixelsPerDip);
            width += text.WidthIncludingTrailingWhitespace;
            height = Math.Max(height, text.Height);
        }
        // Each extent is at least 1, so an element with nothing measurable still has a nonzero
        // size.
        return (Math.Max(1, width), Math.Max(1, height));
    }

    private static Size SymbolSize(RecceNotebookSymbolReference symbol, RecceNotebookTemplateItem item, double fontSize, double pixelsPerDip)
    {
        if (symbol.HasDrawing) return new Size(fontSize * 1.1, fontSize * 1.1);
        var text = Text(symbol.FallbackText, fontSize, item, Brushes.Black, pixelsPerDip);
        return new Size(text.WidthIncludingTrailingWhitespace, text.Height);
    }

    private static void Draw(DrawingContext drawingContext, Placement placement, double fontSize, double pixelsPerDip)
    {
        var brush = Frozen(new SolidColorBrush(placement.Item.Color));
        var (width, height) = Extent(placement, fontSize, pixelsPerDip);
        var x = placement.Item.Align switch
        {
            RecceNotebookHorizontalAlign.Center => placement.Box.Left + (placement.Box.Width - width) / 2,
            RecceNotebookHorizontalAlign.End => placement.Box.Right - width,
            _ => placement.Box.Left
        };
        // The content block is centred vertically in its box, whatever its alignment.
        var y = placement.Box.Top + (placement.Box.Height - height) / 2;
        foreach (var symbol in placement.Symbols)
        {
            var size = SymbolSize(symbol, placement.Item, fontSize, pixelsPerDip);
            // A blank or unparseable symbol colour falls back to the element's colour.
            var symbolBrush = SymbolBrush(symbol.Color) ?? brush;
            var top = y + (height - size.Height) / 2;
            if (TryParseGeometry(symbol) is { } geometry)
            {
                // The path is drawn in its 0..1000 box, scaled to the symbol square.
                drawingContext.PushTransform(new MatrixTransform(size.Width / 1000, 0, 0, size.Height / 1000, x, top));
                // The pen width is in path units too: 42 of 1000 on an 11-unit square (font size
                // 10) draws a line about 0.46 wide.
                drawingContext.DrawGeometry(null, Frozen(new Pen(symbolBrush, 42) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }), geometry);
                drawingContext.Pop();
            }
            else
            {
                // Without a usable path, including one that fails to parse, the symbol's fallback
                // text is drawn in its place.
                drawingContext.DrawText(Text(symbol.FallbackText, fontSize, placement.Item, symbolBrush, pixelsPerDip), new Point(x, top));
            }
            x += size.Width + fontSize * 0.2;
        }
        if (placement.Text.Length > 0)
        {
            var text = Text(placement.Text, fontSize, placement.Item, brush, pixelsPerDip);
            drawingContext.DrawText(text, new Point(x, y + (height - text.Height) / 2));
        }
    }

    private void DrawSideBand(DrawingContext drawingContext, Size page, double pixelsPerDip)
    {
        var band = new Rect(PageMargin, PageMargin, BandWidth, Math.Max(1, page.Height - 2 * PageMargin));
        drawingContext.DrawRectangle(Frozen(new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3))), Frozen(new Pen(Brushes.Gray, 0.8)), band);
        var source = _document.Source;
        // With a classification number the stage reads "PE <number> · <name>"; otherwise it is
        // just the name.
        var stage = string.IsNullOrWhiteSpace(source.ClassificationNumber) ? source.ClassificationName : "PE " + source.ClassificationNumber.Trim() + " · " + source.ClassificationName;
        var lines = new (string Text, double Size, bool Bold)[]
        {
            (source.RallyName, 15, true),
            (stage, 13, true),
            (string.Join(" · ", new[] { source.ClassificationDate, source.ClassificationTime, source.ClassificationLocation }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim())), 11, false),
            (source.ProfileName, 11, false)
        };
        var pageText = new FormattedText($"{_pageIndex + 1}/{_document.TotalPages}", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, BoldFace, 15, Brushes.Black, pixelsPerDip);
        // The band reads bottom to top: x runs up the band, y across it.
        drawingContext.PushTransform(new TranslateTransform(band.Left, band.Bottom));
        drawingContext.PushTransform(new RotateTransform(-90));
        var y = 6d;
        foreach (var (text, size, bold) in lines)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var formatted = new FormattedText(text.Trim(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? BoldFace : Regular, size, Brushes.Black, pixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, band.Height - pageText.Width - 36),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            drawingContext.DrawText(formatted, new Point(12, y));
            y += formatted.Height + 2;
        }
        // The page number sits at the far end of the band, which the rotation puts at the top of
        // the page.
        drawingContext.DrawText(pageText, new Point(band.Height - 12 - pageText.Width, 6));
        // The two pops undo the rotate and then the translate, in reverse order of the pushes.
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static FormattedText Text(string text, double fontSize, RecceNotebookTemplateItem item, Brush brush, double pixelsPerDip) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, item.Bold ? BoldFace : Regular, Math.Max(1, fontSize), brush, pixelsPerDip);

    private static Geometry? TryParseGeometry(RecceNotebookSymbolReference symbol)
    {
        if (!symbol.HasDrawing || string.IsNullOrWhiteSpace(symbol.PathData)) return null;
        try
        {
            return Geometry.Parse(symbol.PathData);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static Brush? SymbolBrush(string color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        try
        {
            return ColorConverter.ConvertFromString(color.Trim()) is Color parsed ? Frozen(new SolidColorBrush(parsed)) : null;
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException)
        {
            return null;
        }
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        // Frozen brushes and pens cannot change, so WPF can share them and skip change tracking
        // while rendering.
        freezable.Freeze();
        return freezable;
    }

    private static bool SameText(string left, string right) =>
        !string.IsNullOrWhiteSpace(left) && left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string FirstNonBlank(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
