using System.Globalization;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Runs the window's steps after a timestamp sync was applied, in the order they depend on each
/// other: the project is marked changed and the sync metadata written before the views read the
/// new stage times.
/// </summary>
internal sealed class RecceVideoTimestampSyncCommitService
{
    internal void Commit(
        RecceVideoTimestampSyncApplyResult result,
        Action markNotesDirty,
        Action writeSyncMetadata,
        Action refreshNotes,
        Action refreshMap,
        Action refreshVideo)
    {
        RecceDiagnosticsService.LogInfo(
            "Video / timestamp sync",
            $"mode={result.SyncMode}; offsetMs={result.StartOffsetMs.ToString(CultureInfo.InvariantCulture)}; notes={result.NotesUpdated.ToString(CultureInfo.InvariantCulture)}");
        markNotesDirty();
        writeSyncMetadata();
        refreshNotes();
        refreshMap();
        refreshVideo();
    }
}
