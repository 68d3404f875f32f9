namespace RecceNotesPcViewerEditor;

/// <summary>
/// Coordena commits de uma edição de campo já confirmada.
///
/// A classe não lê labels, campos nem botões da janela. Ela recebe somente
/// ações que compartilham a ordem válida entre JSON, totalizadores e mapa.
/// </summary>
internal sealed class RecceNoteEditCommitService
{
    internal void Commit(
        NoteRow row,
        RecceNoteEditCommitOptions options,
        Action markNotesDirty,
        Action recalculateTotals,
        Action updateFileState,
        Action refreshNotes,
        Action syncSelection,
        Action refreshMap,
        Action refreshVideoOverlay,
        Action refreshVideoSync)
    {
        row.MarkModified();
        RecceDiagnosticsService.LogNoteOperation(
            "edit",
            row,
            $"affectsDistance={options.AffectsDistance.ToString().ToLowerInvariant()} · affectsMap={options.AffectsMapDisplay.ToString().ToLowerInvariant()}");
        // The row is written to JSON before the dirty mark and the totals, so later refresh steps
        // see the edited value.
        row.WriteToJson();
        markNotesDirty();

        // Recalculating totals stands in for the file-state update on distance edits, so the two
        // never both run here.
        if (options.AffectsDistance)
        {
            recalculateTotals();
        }
        else
        {
            updateFileState();
        }

        refreshNotes();
        syncSelection();

        // A distance change also redraws the map even when the map display flag is off.
        if (options.AffectsMapDisplay || options.AffectsDistance)
        {
            refreshMap();
        }

        refreshVideoOverlay();
        refreshVideoSync();
    }
}
