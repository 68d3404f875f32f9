/*
 * Applies note state changes (restoring original content, marking deleted and undoing deletion)
 * through one shared sequence. Each first changes the row, runs the optional callback and logs the
 * operation, then writes the row to JSON, marks notes dirty and calls each refresh delegate in a
 * fixed order. Only the restore of original content also refreshes video sync, after the shared
 * sequence.
 */
namespace RecceNotesPcViewerEditor;

/// <summary>
/// Coordena o commit compartilhado por mudanças de estado de notas:
/// restaurar o conteúdo original, marcar como excluída e desfazer a exclusão.
/// </summary>
internal sealed class RecceNoteStateCommitService
{
    internal void RestoreOriginal(
        NoteRow row,
        Action markNotesDirty,
        Action refreshNotes,
        Action syncSelection,
        Action refreshMap,
        Action refreshVideoOverlay,
        Action refreshDeleteState,
        Action refreshVideoSync,
        Action<NoteRow>? afterStateChange = null)
    {
        row.RestoreOriginalNoteContent();
        // The callback runs before WriteToJson in CommitCommon, so any change it makes to the row
        // is included in the written JSON.
        afterStateChange?.Invoke(row);
        RecceDiagnosticsService.LogNoteOperation("restore-original", row);
        CommitCommon(
            row,
            markNotesDirty,
            refreshNotes,
            syncSelection,
            refreshMap,
            refreshVideoOverlay,
            refreshDeleteState);
        // Runs only after CommitCommon has refreshed the delete state.
        refreshVideoSync();
    }

    internal void MarkDeleted(
        NoteRow row,
        Action markNotesDirty,
        Action refreshNotes,
        Action syncSelection,
        Action refreshMap,
        Action refreshVideoOverlay,
        Action refreshDeleteState,
        Action<NoteRow>? afterStateChange = null)
    {
        // A row that cannot be suppressed is left untouched, and nothing is logged, written or
        // refreshed.
        if (!row.CanSuppressNote)
        {
            return;
        }

        row.MarkDeleted();
        afterStateChange?.Invoke(row);
        RecceDiagnosticsService.LogNoteOperation("mark-deleted", row);
        CommitCommon(
            row,
            markNotesDirty,
            refreshNotes,
            syncSelection,
            refreshMap,
            refreshVideoOverlay,
            refreshDeleteState);
    }

    internal void RestoreDeleted(
        NoteRow row,
        Action markNotesDirty,
        Action refreshNotes,
        Action syncSelection,
        Action refreshMap,
        Action refreshVideoOverlay,
        Action refreshDeleteState,
        Action<NoteRow>? afterStateChange = null)
    {
        row.RestoreDeleted();
        afterStateChange?.Invoke(row);
        RecceDiagnosticsService.LogNoteOperation("restore-deleted", row);
        CommitCommon(
            row,
            markNotesDirty,
            refreshNotes,
            syncSelection,
            refreshMap,
            refreshVideoOverlay,
            refreshDeleteState);
    }

    private static void CommitCommon(
        NoteRow row,
        Action markNotesDirty,
        Action refreshNotes,
        Action syncSelection,
        Action refreshMap,
        Action refreshVideoOverlay,
        Action refreshDeleteState)
    {
        // The row is written to JSON first so the document holds the new state before it is marked
        // dirty and the views are refreshed.
        row.WriteToJson();
        markNotesDirty();
        refreshNotes();
        syncSelection();
        refreshMap();
        refreshVideoOverlay();
        refreshDeleteState();
    }
}
