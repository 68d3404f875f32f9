/*
 * Tests the map and layout helpers. They cover interpolating the video position on a timed route,
 * building the map's notes message and reading its replies, and timing dragged pins by their
 * projection on a route. They also cover choosing the stage time for map sync and how fullscreen
 * video affects the panel toggles. Each test builds its inputs inline and checks exact values, so
 * the comments trace how those values arise.
 */
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class MapLayoutTests
{
    /// <summary>
    /// The middle two points share a time, so the segment between them has no span and
    /// TryGetPosition skips it.
    /// </summary>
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

        // 5 000 ms is halfway through the first segment, 0 to 10 000, giving 41.0 + 0.2 × 0.5 =
        // 41.1 and -8.0 - 0.4 × 0.5 = -8.2.
        Assert.True(service.TryGetPosition(Route, 5_000, out double latitude, out double longitude));
        Assert.Equal(41.1, latitude, 9);
        Assert.Equal(-8.2, longitude, 9);
        // The segment without a time span is skipped; the next one carries on from its point.
        Assert.True(service.TryGetPosition(Route, 15_000, out latitude, out longitude));
        // 15 000 is halfway from 10 000 to 20 000, so 41.2 + 0.2 × 0.5 = 41.3 and -8.4 + 0.4 × 0.5
        // = -8.2.
        Assert.Equal(41.3, latitude, 9);
        Assert.Equal(-8.2, longitude, 9);
        // Times past the last point or before the first have no enclosing segment, and a one-point
        // route has no segment at all.
        Assert.False(service.TryGetPosition(Route, 20_001, out _, out _));
        Assert.False(service.TryGetPosition(Route, -1, out _, out _));
        Assert.False(service.TryGetPosition(Route[..1], 0, out _, out _));
    }

    private static NoteRow Note(int rowKey, string json) => new(JsonNode.Parse(json)!.AsObject(), null!, rowKey);

    [Fact]
    public void MapMessagesAreBuiltFromTheNotesAndRepliesResolveTheirRows()
    {
        var controller = new RecceMapController();
        NoteRow[] notes =
        {
            Note(0, """{"order":2,"noteKind":"END","gps":{"latitude":41.2,"longitude":-8.1}}"""),
            Note(1, """{"order":1,"gps":{"latitude":41.1,"longitude":-8.2},"reccePcEditor":{"noteDeleted":true}}"""),
            Note(2, """{"order":0,"noteKind":"START","stageElapsedMs":0,"gps":{"latitude":41.0,"longitude":-8.3}}"""),
            Note(3, """{"order":3}"""),
        };

        JsonObject message = JsonNode.Parse(controller.BuildNotesMessage(notes, true, false, "smooth", 1))!.AsObject();
        JsonArray pins = message["notes"]!.AsArray();

        // Pins follow the notes' "order" values 0, 1, 2 rather than array order. Row 3 has no gps
        // and gets no pin, and the deleted note stays in the list with deleted set.
        Assert.Equal(new[] { "start", "note", "end" }, pins.Select(pin => (string)pin!["kind"]!));
        Assert.Equal(new[] { 2, 1, 0 }, pins.Select(pin => (int)pin!["rowKey"]!));
        Assert.True((bool)pins[1]!["deleted"]!);
        Assert.Equal(41.0, (double)pins[0]!["latitude"]!);
        // The selected key echoes the last argument given to BuildNotesMessage.
        Assert.Equal(1, (int)message["selectedRowKey"]!);

        // IsReady is expected to turn true only once a "ready" reply has been read.
        Assert.False(controller.IsReady);
        Assert.Equal("ready", controller.ReadReply("""{"type":"ready"}""", notes)!.Type);
        Assert.True(controller.IsReady);
        Assert.Same(notes[1], controller.ReadReply("""{"type":"select","rowKey":1}""", notes)!.Row);
        RecceMapReply move = controller.ReadReply("""{"type":"move","rowKey":0,"latitude":41.25,"longitude":-8.05}""", notes)!;
        Assert.Equal((notes[0], 41.25, -8.05), (move.Row, move.Latitude, move.Longitude));
        // A move without coordinates, an unknown row key and text that is not JSON each give null
        // instead of throwing.
        Assert.Null(controller.ReadReply("""{"type":"move","rowKey":0}""", notes));
        Assert.Null(controller.ReadReply("""{"type":"select","rowKey":9}""", notes));
        Assert.Null(controller.ReadReply("not json", notes));
    }

    [Fact]
    public void DraggedPinsAreTimedByTheirProjectionOnTheRoute()
    {
        // Three points on latitude 41.0, spaced 0.1 degrees of longitude and 2 000 ms apart.
        RecceTimedGpsPoint[] route = { new(41.0, -8.0, 1_000), new(41.0, -7.9, 3_000), new(41.0, -7.8, 5_000) };

        // -7.925 lies 75% of the way from -8.0 to -7.9, so 1 000 + 0.75 × 2 000 = 2 500.
        Assert.True(RecceStructuralNoteMapTimelineService.TryResolveFromRoute(41.001, -7.925, route, null, out long noteMs));
        Assert.Equal(2_500, noteMs);
        // -7.7 is past the route's end, and the expected time is the 4 000 passed in rather than
        // anything beyond the last point's 5 000.
        Assert.True(RecceStructuralNoteMapTimelineService.TryResolveFromRoute(41.0, -7.7, route, 4_000, out long cappedMs));
        Assert.Equal(4_000, cappedMs);
        // A START dragged before the first note lands before it in time; one dragged inside does not.
        Assert.True(RecceStructuralNoteMapTimelineService.TryResolveStartFromLeadingSegment(41.0, -8.05, route, out long startMs, out _));
        // The expected 0 matches carrying the first segment's pace of 2 000 ms per 0.1 degrees
        // back 0.05 degrees from 1 000 ms.
        Assert.Equal(0, startMs);
        Assert.False(RecceStructuralNoteMapTimelineService.TryResolveStartFromLeadingSegment(41.0, -7.95, route, out _, out _));
        Assert.True(RecceStructuralNoteMapTimelineService.TryResolveFinishFromTrailingSegment(41.0, -7.75, route, null, out long finishMs, out _));
        // The expected 6 000 likewise matches carrying the last segment's pace 0.05 degrees past 5
        // 000 ms.
        Assert.Equal(6_000, finishMs);
    }

    [Fact]
    public void OnlyTheRunningFallbackClockOverridesTheConvertedVideoTime()
    {
        var service = new RecceVideoMapNoteSyncService();

        // Only the third argument differs. With it true the stage time is the clock delegate's
        // 777; with it false it comes from the converter, 12 345 - 2 000 = 10 345.
        RecceVideoMapNoteSyncPlan fallback = service.BuildSyncPlan(12_345, true, true, true, () => 777, ms => ms - 2_000);
        RecceVideoMapNoteSyncPlan converted = service.BuildSyncPlan(12_345, true, false, true, () => 777, ms => ms - 2_000);

        Assert.Equal(new RecceVideoMapNoteSyncPlan(12_345, 12.345, 777), fallback);
        Assert.Equal(10_345, converted.StageMs);
        // Video time is not expected to drive updates while the slider is being dragged.
        Assert.False(service.ShouldUpdateFromVideoTime(true, isDraggingVideoSlider: true));
    }

    [Fact]
    public void FullscreenFreezesTheMapAndVideoTogglesButNotTheLeftPanel()
    {
        var state = new RecceLayoutModeState();
        Assert.True(state.ToggleMapPanel());
        state.SetVideoFullscreenMode(true);

        // In fullscreen a second map toggle returns true again, where after leaving fullscreen the
        // next one returns false. The left panel toggle is not held by fullscreen.
        Assert.True(state.ToggleMapPanel());
        Assert.False(state.ToggleVideoPanel());
        Assert.True(state.ToggleLeftPanel());

        state.SetVideoFullscreenMode(false);
        Assert.False(state.ToggleMapPanel());
        Assert.True(state.ToggleVideoPanel());
    }
}
