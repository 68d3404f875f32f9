/*
 * Decides when to sync the map and note from the video time, and computes the stage time for it.
 */
using System;

namespace RecceNotesPcViewerEditor
{
    internal sealed class RecceVideoMapNoteSyncService
    {
        internal bool ShouldUpdateFromVideoTime(bool isVideoLoaded, bool isDraggingVideoSlider)
        {
            // Updates happen only while a video is loaded and the slider is not being dragged.
            return isVideoLoaded && !isDraggingVideoSlider;
        }

        internal RecceVideoMapNoteSyncPlan BuildSyncPlan(
            long videoMs,
            bool useWpfVideoFallback,
            bool isVideoPlaying,
            bool timelineActive,
            Func<long> getCurrentStageMsForMapAndNote,
            Func<long, long> videoMsToStageMs)
        {
            // Playing with the fallback on an active timeline takes the callback's stage time.
            // Otherwise the stage time comes from videoMs, so 2500 ms gives 2.5 seconds.
            long stageMs = useWpfVideoFallback && isVideoPlaying && timelineActive
                ? getCurrentStageMsForMapAndNote()
                : videoMsToStageMs(videoMs);

            return new RecceVideoMapNoteSyncPlan(videoMs, videoMs / 1000.0, stageMs);
        }
    }
}
