using System.Diagnostics;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Running clock of the WPF fallback player: the video time advances from the last start at the
/// playback rate, so map and notes can follow it between the player's coarse position updates.
/// </summary>
internal sealed class RecceVideoTimelineState
{
    private readonly Stopwatch _clock = new();
    private long _startVideoMs;
    private double _rate = 1.0d;

    internal bool IsActive => _clock.IsRunning;

    internal long CurrentVideoMs => _startVideoMs + (long)(_clock.ElapsedMilliseconds * _rate);

    internal void Start(long videoMs, double rate)
    {
        _startVideoMs = videoMs;
        _rate = rate;
        _clock.Restart();
    }

    internal void Stop() => _clock.Reset();
}
