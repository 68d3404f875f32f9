using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class RecceNotebookSourceFieldService
{
    /// <summary>
    /// The row's direction/grade text, else the note's stored direction and grade combined.
    /// </summary>
    internal static string ResolveDirectionGrade(JsonObject note, string rowText) =>
        !string.IsNullOrWhiteSpace(rowText)
            ? rowText.Trim()
            : DirectionGradeSerializationService.Combine(JsonNodeValueService.GetString(note, "direction"), JsonNodeValueService.GetString(note, "grade"));
}

/// <summary>
/// Composes the notebook: the notes grouped into lines (compiled notes join the previous line),
/// their distance cells, the symbols mapped to the local profile with their audit, and the lines cut
/// into sheets of RowsPerPage.
/// </summary>
internal static class RecceNotebookCompositionService
{
    internal static RecceNotebookDocument Compose(RecceNotebookSourceSnapshot source, RecceNotebookSettings settings, IReadOnlyDictionary<string, string> confirmedMappings)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(settings);
        if (source.Notes.Count == 0) throw new InvalidOperationException("A classificativa seleccionada não tem notas activas para o caderno.");
        var (notes, audit) = MapSymbols(source.Notes, source.ProfileSymbols, confirmedMappings);
        var compiled = ResolveCompiledNoteIds(source, settings);
        var compiledIndexes = Enumerable.Range(0, notes.Count).Where(index => compiled.Contains(notes[index].Id)).ToHashSet();
        var rows = new List<RecceNotebookVisualRow>();
        foreach (var line in RecceNotebookLineGroupingService.Group(notes.Count, compiledIndexes, settings.MaximumNotesPerLine))
        {
            var slots = line.Select(index => notes[index]).ToList();
            RecceNotebookNote? Slot(int position) => position < slots.Count ? slots[position] : null;
            rows.Add(new RecceNotebookVisualRow(rows.Count, line[0], slots[0], Slot(1), Distance(slots[0], settings), Distance(Slot(1), settings), Slot(2), Distance(Slot(2), settings)));
        }
        var sheets = rows.Chunk(Math.Clamp(settings.RowsPerPage, 4, 8)).ToList();
        return new RecceNotebookDocument(source, settings, audit, sheets);
    }

    /// <summary>
    /// The locally stored compiled ids win. While nothing is stored for this stage, the notes'
    /// notebookPreviousLine flags from the project seed them; the project flag is never written.
    /// </summary>
    internal static IReadOnlySet<string> ResolveCompiledNoteIds(RecceNotebookSourceSnapshot source, RecceNotebookSettings settings) =>
        settings.CompiledNoteIds ?? source.Notes.Where(note => note.NotebookPreviousLine).Select(note => note.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static RecceNotebookDistanceCell? Distance(RecceNotebookNote? note, RecceNotebookSettings settings)
    {
        var cell = RecceNotebookBulkElementEditingService.DistanceCell(note);
        if (cell == null || settings.DistanceSource != RecceNotebookDistanceSource.LocalProfile) return cell;
        var step = Math.Max(1, settings.DistanceRoundingMeters);
        return cell with { Distance = Math.Round(cell.Distance / step, MidpointRounding.AwayFromZero) * step };
    }

    /// <summary>
    /// Each distinct source symbol is audited once. A confirmed mapping or an exact id match draws
    /// the local profile's symbol; everything else keeps the source's own drawing or text.
    /// </summary>
    internal static (IReadOnlyList<RecceNotebookNote> Notes, RecceNotebookSymbolAudit Audit) MapSymbols(IReadOnlyList<RecceNotebookNote> notes, IReadOnlyDictionary<string, RecceSymbolDefinition> profileSymbols, IReadOnlyDictionary<string, string> confirmedMappings)
    {
        var local = new Dictionary<string, RecceSymbolDefinition>(profileSymbols, StringComparer.OrdinalIgnoreCase);
        var confirmed = new Dictionary<string, string>(confirmedMappings, StringComparer.OrdinalIgnoreCase);
        var items = new Dictionary<string, (RecceNotebookSymbolAuditItem Item, RecceSymbolDefinition? Local)>(StringComparer.OrdinalIgnoreCase);
        var mapped = new List<RecceNotebookNote>(notes.Count);
        foreach (var note in notes)
        {
            var symbols = new List<RecceNotebookSymbolReference>(note.Symbols.Count);
            foreach (var symbol in note.Symbols)
            {
                if (!items.TryGetValue(symbol.SourceId, out var audited))
                {
                    audited = Audit(symbol, local, confirmed);
                    items[symbol.SourceId] = audited;
                }
                symbols.Add(audited.Local is { } profileSymbol
                    ? symbol with { DisplayLabel = profileSymbol.DisplayLabel, FallbackText = profileSymbol.FallbackText, PathData = profileSymbol.PathData, HasDrawing = profileSymbol.HasDrawing }
                    : symbol);
            }
            mapped.Add(note with { Symbols = symbols });
        }
        return (mapped, new RecceNotebookSymbolAudit(items.Values.Select(value => value.Item).ToList()));
    }

    private static (RecceNotebookSymbolAuditItem, RecceSymbolDefinition?) Audit(RecceNotebookSymbolReference symbol, IReadOnlyDictionary<string, RecceSymbolDefinition> local, IReadOnlyDictionary<string, string> confirmed)
    {
        RecceNotebookSymbolAuditItem Item(RecceNotebookSymbolAuditState state, string localId, IReadOnlyList<string> candidates) =>
            new(symbol.SourceId, symbol.DisplayLabel, state, localId, candidates);
        // A confirmed mapping whose local symbol left the profile no longer counts.
        if (confirmed.TryGetValue(symbol.SourceId, out var mappedId) && local.TryGetValue(mappedId, out var mappedSymbol))
            return (Item(RecceNotebookSymbolAuditState.ConfirmedMapping, mappedSymbol.Id, []), mappedSymbol);
        if (local.TryGetValue(symbol.SourceId, out var same))
        {
            // The same id with another drawing is not the same symbol: the source's own drawing stays.
            return symbol.HasDrawing && !string.Equals(symbol.PathData.Trim(), same.PathData.Trim(), StringComparison.Ordinal)
                ? (Item(RecceNotebookSymbolAuditState.IdentityConflict, same.Id, []), null)
                : (Item(RecceNotebookSymbolAuditState.ExactMatch, same.Id, []), same);
        }
        if (symbol.HasDrawing) return (Item(RecceNotebookSymbolAuditState.EmbeddedOriginal, string.Empty, []), null);
        // Candidates share an alias (id, abbreviation, name, fallback text or label) with the source.
        var candidates = local.Values
            .Where(definition => new[] { symbol.SourceId, symbol.DisplayLabel, symbol.FallbackText }.Any(text => RecceNotebookLegacySymbolSourceService.ResolveUnique(text, [definition]) != null))
            .Select(definition => definition.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return candidates.Count switch
        {
            0 => (Item(RecceNotebookSymbolAuditState.Missing, string.Empty, candidates), null),
            1 => (Item(RecceNotebookSymbolAuditState.CandidateUnique, candidates[0], candidates), null),
            _ => (Item(RecceNotebookSymbolAuditState.Ambiguous, string.Empty, candidates), null)
        };
    }
}
