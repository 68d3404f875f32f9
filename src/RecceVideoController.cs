/*
 * Converts between video time and stage time, and picks the note that is current or should be
 * overlaid at a stage time. Stage time is video time minus the start offset and a manual
 * adjustment, clamped at zero. The note searches ignore deleted rows and order by stage time, then
 * by display index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Video time and active-note rules shared by the video engines.
/// </summary>
internal sealed class RecceVideoController
{
    /// <summary>
    /// Negative times become 0, and the upper clamp applies only when the duration is positive.
    /// Example: 1500 with duration 1000 gives 1000, while with duration 0 it stays 1500.
    /// </summary>
    internal long ClampVideoMs(long videoMs, long durationMs)
    {
        videoMs = Math.Max(0, videoMs);
        if (durationMs > 0)
        {
            videoMs = Math.Min(videoMs, durationMs);
        }

        return videoMs;
    }

    /// <summary>
    /// Without a start offset every video time maps to stage 0. Example: video 12000, offset 10000
    /// and adjustment 500 give 1500.
    /// </summary>
    internal long VideoMsToStageMs(long videoMs, long? startOffsetMs, long manualAdjustmentMs)
    {
        if (startOffsetMs == null)
        {
            return 0;
        }

        return Math.Max(0, videoMs - startOffsetMs.Value - manualAdjustmentMs);
    }

    /// <summary>
    /// A missing offset counts as 0 here, while VideoMsToStageMs returns 0 for it, so the two only
    /// invert each other when an offset is set and no clamp applies.
    /// </summary>
    internal long StageMsToVideoMs(long stageMs, long? startOffsetMs, long manualAdjustmentMs)
    {
        return Math.Max(0, stageMs + (startOffsetMs ?? 0) + manualAdjustmentMs);
    }

    /// <summary>
    /// Returns the last note at or before stageMs, and among notes with the same time the highest
    /// DisplayIndex. A negative stageMs is treated as 0.
    /// </summary>
    internal NoteRow? FindActiveNote(IEnumerable<NoteRow> notes, long stageMs)
    {
        return notes
            .Where(n => !n.IsDeleted)
            .Where(n => n.StageElapsedMs <= Math.Max(0, stageMs))
            .OrderBy(n => n.StageElapsedMs)
            .ThenBy(n => n.DisplayIndex)
            .LastOrDefault();
    }

    /// <summary>
    /// Only notes sharing the latest qualifying time compete. At or before stage 0 the first start
    /// note among them wins; otherwise the last non-start note, then an end note, then the last of
    /// the group.
    /// </summary>
    internal NoteRow? FindPlaybackActiveNote(IEnumerable<NoteRow> notes, long stageMs)
    {
        var activeNotes = notes
            .Where(n => !n.IsDeleted)
            .Where(n => n.StageElapsedMs <= Math.Max(0, stageMs))
            .OrderBy(n => n.StageElapsedMs)
            .ThenBy(n => n.DisplayIndex)
            .ToList();

        if (activeNotes.Count == 0)
        {
            return null;
        }

        var latestStageMs = activeNotes[^1].StageElapsedMs;
        var latestNotes = activeNotes
            .Where(n => n.StageElapsedMs == latestStageMs)
            .ToList();

        if (stageMs <= 0)
        {
            var startNote = latestNotes.FirstOrDefault(n => n.IsStart);
            if (startNote != null)
            {
                return startNote;
            }
        }

        return latestNotes.LastOrDefault(n => !n.IsStart)
               ?? latestNotes.LastOrDefault(n => n.IsEnd)
               ?? latestNotes[^1];
    }

    /// <summary>
    /// Mode "stage" (matched ignoring case) returns the next note as overlay with the active note
    /// as anchor. Any other mode returns one note as both overlay and anchor.
    /// </summary>
    internal (NoteRow? note, NoteRow? anchor) FindOverlayCandidate(IEnumerable<NoteRow> notes, string noteMode, long stageMs)
    {
        var visibleNotes = notes
            .Where(n => !n.IsDeleted)
            .OrderBy(n => n.StageElapsedMs)
            .ThenBy(n => n.DisplayIndex)
            .ToList();
        stageMs = Math.Max(0, stageMs);

        if (noteMode.Equals("stage", StringComparison.OrdinalIgnoreCase))
        {
            var anchor = FindActiveNote(visibleNotes, stageMs);
            // Example: anchor 10000 and next 15000 give (next, anchor) at 12000 but (null, anchor)
            // at 10400 or 14600, so the 500 ms at each end keep the anchor alone.
            if (anchor == null || stageMs < anchor.StageElapsedMs + 500)
            {
                return (null, anchor);
            }

            var next = visibleNotes.FirstOrDefault(n => n.StageElapsedMs > anchor.StageElapsedMs);
            if (next == null || stageMs >= next.StageElapsedMs - 500)
            {
                return (null, anchor);
            }

            return (next, anchor);
        }

        // A note is shown from 2000 ms before its time up to its time; for example, a note at 8000
        // is returned for stage 6000 to 8000, and the earliest note in the window wins.
        var overlay = visibleNotes.FirstOrDefault(n => stageMs >= n.StageElapsedMs - 2000 && stageMs <= n.StageElapsedMs);
        return (overlay, overlay);
    }
}
