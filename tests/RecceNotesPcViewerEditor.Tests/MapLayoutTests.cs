using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class MapLayoutTests
{
    private static readonly RecceTimedGpsPoint[] Route =
    {
        new(41.0, -8.0, 0),
        new(41.2, -8.4, 10_000),
        new(41.2, -8.4, 10_000),
        new(41.4, -8.0, 20_000),
    };

    [Fact]
    public void VideoPositionIsInterpolatedOnTheRouteAtTheStageTime()
    {
        var service = new RecceVideoMapPositionService();

        Assert.True(service.TryGetPosition(Route, 5_000, out double latitude, out double longitude));
        Assert.Equal(41.1, latitude, 9);
        Assert.Equal(-8.2, longitude, 9);
        // The segment without a time span is skipped; the next one carries on from its point.
        Assert.True(service.TryGetPosition(Route, 15_000, out latitude, out longitude));
        Assert.Equal(41.3, latitude, 9);
        Assert.Equal(-8.2, longitude, 9);
        Assert.False(service.TryGetPosition(Route, 20_001, out _, out _));
        Assert.False(service.TryGetPosition(Route, -1, out _, out _));
        Assert.False(service.TryGetPosition(Route[..1], 0, out _, out _));
    }

    [Fact]
    public void OnlyTheRunningFallbackClockOverridesTheConvertedVideoTime()
    {
        var service = new RecceVideoMapNoteSyncService();

        RecceVideoMapNoteSyncPlan fallback = service.BuildSyncPlan(12_345, true, true, true, () => 777, ms => ms - 2_000);
        RecceVideoMapNoteSyncPlan converted = service.BuildSyncPlan(12_345, true, false, true, () => 777, ms => ms - 2_000);

        Assert.Equal(new RecceVideoMapNoteSyncPlan(12_345, 12.345, 777), fallback);
        Assert.Equal(10_345, converted.StageMs);
        Assert.False(service.ShouldUpdateFromVideoTime(true, isDraggingVideoSlider: true));
    }

    [Fact]
    public void FullscreenFreezesTheMapAndVideoTogglesButNotTheLeftPanel()
    {
        var state = new RecceLayoutModeState();
        Assert.True(state.ToggleMapPanel());
        state.SetVideoFullscreenMode(true);

        Assert.True(state.ToggleMapPanel());
        Assert.False(state.ToggleVideoPanel());
        Assert.True(state.ToggleLeftPanel());

        state.SetVideoFullscreenMode(false);
        Assert.False(state.ToggleMapPanel());
        Assert.True(state.ToggleVideoPanel());
    }
}
