/*
 * Sends play and pause to the active engine: LibVLC's MediaPlayer, the WPF MediaElement or the
 * WebView command service. None matches no case, so nothing happens for it. Only the WPF fallback
 * case also drives the RecceVideoTimelineState clock, which is why Play takes the video time to
 * restart from and the rate, and the other engines ignore them.
 */
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Play and pause on whichever engine is active; the WPF fallback also runs or stops its clock.
/// </summary>
internal static class RecceVideoPlaybackControlService
{
    internal static void Pause(
        RecceVideoEngineKind engine,
        MediaPlayer? vlcPlayer,
        MediaElement? wpfPlayer,
        RecceVideoWebViewCommandService webCommands,
        RecceVideoTimelineState timeline)
    {
        switch (engine)
        {
            case RecceVideoEngineKind.LibVlc:
                vlcPlayer?.SetPause(true);
                break;
            case RecceVideoEngineKind.WpfFallback:
                wpfPlayer?.Pause();
                // Stop resets the stopwatch, so IsActive turns false and CurrentVideoMs falls back
                // to the last start time.
                timeline.Stop();
                break;
            case RecceVideoEngineKind.Html5WebView:
                webCommands.Pause();
                break;
        }
    }

    internal static void Play(
        RecceVideoEngineKind engine,
        MediaPlayer? vlcPlayer,
        MediaElement? wpfPlayer,
        RecceVideoWebViewCommandService webCommands,
        RecceVideoTimelineState timeline,
        long fromVideoMs,
        double rate)
    {
        switch (engine)
        {
            case RecceVideoEngineKind.LibVlc:
                // Play resumes a paused player and restarts one that reached the end.
                vlcPlayer?.Play();
                break;
            case RecceVideoEngineKind.WpfFallback:
                wpfPlayer?.Play();
                // Seeds the running clock; starting at 10 000 ms with rate 2, CurrentVideoMs reads
                // 11 000 after 500 ms.
                timeline.Start(fromVideoMs, rate);
                break;
            case RecceVideoEngineKind.Html5WebView:
                webCommands.Play();
                break;
        }
    }
}
