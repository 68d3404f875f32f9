using System.Globalization;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Writes an applicable timestamp sync plan into the notes (in memory and JSON) and hands back the
/// values the window keeps: start offset, both timestamps as "O" text, mode and the adjustment
/// reset.
/// </summary>
internal sealed class RecceVideoTimestampSyncApplyService
{
    internal RecceVideoTimestampSyncApplyResult Apply(RecceTimestampSyncPlan plan)
    {
        foreach (var item in plan.NoteElapsedItems)
        {
            item.Note.SetStageElapsedMs(item.StageElapsedMs);
            item.Note.Json["stageElapsedMs"] = item.StageElapsedMs;
        }

        return new RecceVideoTimestampSyncApplyResult(
            plan.StartOffsetMs,
            plan.VideoTimestamp.ToString("O", CultureInfo.InvariantCulture),
            plan.StageStartTimestamp.ToString("O", CultureInfo.InvariantCulture),
            plan.SyncMode,
            plan.ShouldResetManualAdjustment,
            plan.NoteElapsedItems.Count);
    }
}

internal sealed record RecceVideoTimestampSyncApplyResult(
    long StartOffsetMs,
    string VideoCreatedAt,
    string StageStartTimestamp,
    string SyncMode,
    bool ResetManualAdjustment,
    int NotesUpdated);
