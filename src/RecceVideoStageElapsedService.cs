using System.Collections.ObjectModel;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Gives every loaded note its stage time, in memory only: the stored stageElapsedMs, else its
/// absolute time less the stage reference time, else its relative "time", else 0.
/// </summary>
internal sealed class RecceVideoStageElapsedService
{
    private readonly RecceVideoTimestampSyncService _timestampSyncService;

    internal RecceVideoStageElapsedService(RecceVideoTimestampSyncService timestampSyncService)
    {
        _timestampSyncService = timestampSyncService;
    }

    internal void ComputeStageElapsedForNotes(ObservableCollection<NoteRow> notes)
    {
        var hasReference = _timestampSyncService.TryGetStageReferenceTimestamp(notes, out var stageStart, out _);
        foreach (var row in notes)
        {
            var elapsedMs = _timestampSyncService.TryGetStageElapsedMs(row.Json);
            if (!elapsedMs.HasValue && hasReference && _timestampSyncService.TryGetAbsoluteNoteTimestamp(row.Json, out var noteTime))
            {
                // Notes stamped before the stage start count as 0, as in the timestamp sync plans.
                elapsedMs = Math.Max(0, (long)Math.Round((noteTime - stageStart).TotalMilliseconds));
            }

            row.SetStageElapsedMs(elapsedMs ?? _timestampSyncService.TryGetNoteTimeMs(row.Json) ?? 0);
        }
    }
}
