/*
 * Applies one change to several selected notebook elements at once and builds sample rows for
 * previewing the notebook layout. The Apply methods pass the selection through Normalize and
 * return new settings built from record copies, leaving the settings passed in unchanged. The
 * preview builders lay sample notes out in rows of one to three, and DistanceCell decides which of
 * those notes get a distance cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace RecceNotesPcViewerEditor;

internal static partial class RecceNotebookBulkElementEditingService
{
    /// <summary>
    /// The elements that bulk editing supports; ApplyVisibility has a matching Show flag case for
    /// each of these nine.
    /// </summary>
    internal static IReadOnlyList<RecceNotebookElement> SupportedElements { get; } =
    [
        RecceNotebookElement.Start,
        RecceNotebookElement.StartSymbol,
        RecceNotebookElement.Finish,
        RecceNotebookElement.FinishSymbol,
        RecceNotebookElement.Grade,
        RecceNotebookElement.Distance,
        RecceNotebookElement.Suffix1,
        RecceNotebookElement.Suffix2,
        RecceNotebookElement.Suffix3
    ];

    internal static RecceNotebookSettings ApplyScalePercent(RecceNotebookSettings settings, IEnumerable<RecceNotebookElement> selected, double scalePercent)
    {
        var elements = Normalize(selected);
        // An empty selection returns the same settings instance, so no dictionary copy is made.
        if (elements.Count == 0)
        {
            return settings;
        }

        // Copying the dictionary keeps the incoming settings' TemplateItems unchanged while
        // entries are replaced below.
        var templateItems = new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>(settings.TemplateItems);
        // The value is a fraction, not a percentage: 1.5 becomes 1 and 0.05 becomes 0.1.
        var value = Math.Clamp(scalePercent, 0.1, 1d);
        foreach (var element in elements)
        {
            // Starts from the element's current template so that only ScalePercent changes and
            // every other template field is kept.
            templateItems[element] = settings.TemplateFor(element) with { ScalePercent = value };
        }

        return settings with { TemplateItems = templateItems };
    }

    internal static RecceNotebookSettings ApplyColor(RecceNotebookSettings settings, IEnumerable<RecceNotebookElement> selected, Color color)
    {
        var elements = Normalize(selected);
        if (elements.Count == 0)
        {
            return settings;
        }

        var templateItems = new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>(settings.TemplateItems);
        foreach (var element in elements)
        {
            // Only Color is replaced; the element's other template fields carry over from
            // TemplateFor.
            templateItems[element] = settings.TemplateFor(element) with { Color = color };
        }

        return settings with { TemplateItems = templateItems };
    }

    internal static RecceNotebookSettings ApplyVisibility(RecceNotebookSettings settings, IEnumerable<RecceNotebookElement> selected, bool visible)
    {
        // Each pass copies the previous result, so the flags for all selected elements accumulate;
        // elements without a case leave it as is.
        var result = settings;
        foreach (var element in Normalize(selected))
        {
            result = element switch
            {
                RecceNotebookElement.Start => result with { ShowStart = visible },
                RecceNotebookElement.StartSymbol => result with { ShowStartSymbol = visible },
                RecceNotebookElement.Finish => result with { ShowFinish = visible },
                RecceNotebookElement.FinishSymbol => result with { ShowFinishSymbol = visible },
                RecceNotebookElement.Grade => result with { ShowGrade = visible },
                RecceNotebookElement.Distance => result with { ShowDistance = visible },
                RecceNotebookElement.Suffix1 => result with { ShowSuffix1 = visible },
                RecceNotebookElement.Suffix2 => result with { ShowSuffix2 = visible },
                RecceNotebookElement.Suffix3 => result with { ShowSuffix3 = visible },
                _ => result
            };
        }

        return result;
    }

    internal static IReadOnlyList<RecceNotebookVisualRow> BuildPreviewRows(RecceNotebookNote start, RecceNotebookNote note, RecceNotebookNote finish, int maximumNotesPerLine)
    {
        // Out-of-range values are pulled into the supported layouts, so 0 becomes 1 and 5 becomes
        // 3.
        maximumNotesPerLine = Math.Clamp(maximumNotesPerLine, 1, 3);
        // A fixed distance of 100 is shown under the sample note, whatever the note's own
        // PartialDistance is.
        var referenceNote = new RecceNotebookDistanceCell(note.Id, 100m);
        // With two notes per line, start and note share the first row and finish sits alone on the
        // second, whose cell index is 2.
        return maximumNotesPerLine switch
        {
            1 =>
            [
                new RecceNotebookVisualRow(0, 0, start, null, null),
                new RecceNotebookVisualRow(1, 1, note, null, referenceNote),
                new RecceNotebookVisualRow(2, 2, finish, null, null)
            ],
            2 =>
            [
                new RecceNotebookVisualRow(0, 0, start, note, null, referenceNote),
                new RecceNotebookVisualRow(1, 2, finish, null, null)
            ],
            _ =>
            [
                new RecceNotebookVisualRow(0, 0, start, note, null, referenceNote, finish, null)
            ]
        };
    }

    internal static IReadOnlyList<RecceNotebookVisualRow> BuildFullPreviewRows(RecceNotebookNote start, RecceNotebookNote note, RecceNotebookNote finish, int maximumNotesPerLine, int rowsPerPage)
    {
        maximumNotesPerLine = Math.Clamp(maximumNotesPerLine, 1, 3);
        // Eight rows of three give 24 cells: cell 0 is start, cell 23 is finish, and the 22 cells
        // between are sample notes.
        rowsPerPage = Math.Clamp(rowsPerPage, 4, 8);
        var cellCount = rowsPerPage * maximumNotesPerLine;
        var cells = new List<RecceNotebookNote>(cellCount);
        for (var index = 0; index < cellCount; index++)
        {
            if (index == 0)
            {
                cells.Add(start);
                continue;
            }

            if (index == cellCount - 1)
            {
                cells.Add(finish);
                continue;
            }

            // Variants cycle from cell 1: cell 1 has no suffixes, cell 2 one, cell 3 two, cells 4
            // and 5 three, cell 5 hides its distance, cell 6 has none, and cell 7 starts over.
            var variant = (index - 1) % 6;
            var annotationCount = variant switch { 0 or 5 => 0, 1 => 1, 2 => 2, _ => 3 };
            var showDistance = variant != 4;
            cells.Add(note with
            {
                Id = $"template-note-{index}",
                Order = index,
                PartialDistance = note.PartialDistance + (index * 10),
                ShowDistance = showDistance,
                Suffix1 = annotationCount >= 1 ? string.IsNullOrWhiteSpace(note.Suffix1) ? "AA" : note.Suffix1 : string.Empty,
                Suffix2 = annotationCount >= 2 ? string.IsNullOrWhiteSpace(note.Suffix2) ? "AB" : note.Suffix2 : string.Empty,
                Suffix3 = annotationCount >= 3 ? string.IsNullOrWhiteSpace(note.Suffix3) ? "AC" : note.Suffix3 : string.Empty,
                Symbols = note.Symbols.Where(symbol => symbol.AnnotationIndex >= 1 && symbol.AnnotationIndex <= annotationCount).ToList()
            });
        }

        var rows = new List<RecceNotebookVisualRow>(rowsPerPage);
        for (var line = 0; line < rowsPerPage; line++)
        {
            var groupStart = line * maximumNotesPerLine;
            var first = cells[groupStart];
            // Unused slots stay null, and DistanceCell gives no distance cell for them.
            var second = maximumNotesPerLine >= 2 ? cells[groupStart + 1] : null;
            var third = maximumNotesPerLine >= 3 ? cells[groupStart + 2] : null;
            rows.Add(new RecceNotebookVisualRow(line, groupStart, first, second, DistanceCell(first), DistanceCell(second), third, DistanceCell(third)));
        }

        return rows;
    }

    /// <summary>
    /// Only middle notes with ShowDistance get a distance cell; start, finish and null yield null.
    /// </summary>
    internal static RecceNotebookDistanceCell? DistanceCell(RecceNotebookNote? item) =>
        item is { IsStart: false, IsFinish: false, ShowDistance: true }
        ? new RecceNotebookDistanceCell(item.Id, item.PartialDistance)
        : null;
}
