/*
 * Tests the video side of stage notes, using a minimal MP4 in a temp file whose moov/mvhd box
 * carries a fixed creation time. Sync plans map each note's absolute time to milliseconds after
 * the START note and measure the video offset from the creation time. Apply and metadata round
 * trips store the result, and auto-load either skips, redoes or keeps a manual adjustment. Later
 * tests cover pure helpers: time conversion, overlay choice, the redraw state, engine choice, the
 * deferred-callback guard and the JSON commands the video page handles.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class VideoTests : IDisposable
{
    /// <summary>
    /// The START note is captured at 10:02:30.500, so its offset into this video is 150,500 ms.
    /// </summary>
    private static readonly DateTimeOffset VideoCreated = new(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own file, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _videoPath = Path.Combine(Path.GetTempPath(), "recce-video-" + Guid.NewGuid().ToString("N") + ".mp4");
    private readonly RecceVideoTimestampSyncService _sync = new();

    public VideoTests()
    {
        // moov › mvhd (version 0): the movie creation time in seconds since 1904-01-01 UTC.
        var mp4 = new byte[24];
        BinaryPrimitives.WriteUInt32BigEndian(mp4, 24);
        Encoding.ASCII.GetBytes("moov").CopyTo(mp4, 4);
        BinaryPrimitives.WriteUInt32BigEndian(mp4.AsSpan(8), 16);
        Encoding.ASCII.GetBytes("mvhd").CopyTo(mp4, 12);
        // About 3.8 billion seconds separate 1904 from 2024, which still fits the unsigned 32-bit
        // field of a version 0 header.
        var seconds = (uint)(VideoCreated - new DateTimeOffset(1904, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
        BinaryPrimitives.WriteUInt32BigEndian(mp4.AsSpan(20), seconds);
        File.WriteAllBytes(_videoPath, mp4);
    }

    public void Dispose() => File.Delete(_videoPath);

    /// <summary>
    /// Rows are built from JSON alone. The second argument is never used by these tests.
    /// </summary>
    private static NoteRow Note(int order, string json) =>
        new(JsonNode.Parse(json)!.AsObject(), null!, order);

    /// <summary>
    /// START has a UTC capture time, the second note has only a GPS timestamp, and the third has
    /// only a relative time, which reads as 62,500 ms.
    /// </summary>
    private static List<NoteRow> StageNotes() => new()
    {
        Note(0, """{"order":0,"noteKind":"START","capturedAtUtc":"2024-05-01T10:02:30.500Z"}"""),
        Note(1, """{"order":1,"gps":{"timestamp":"2024-05-01T10:03:00.500Z"}}"""),
        Note(2, """{"order":2,"time":"1:02,5"}"""),
    };

    [Fact]
    public void ManualTimestampSyncPlansFromTheVideoCreationTimeAndAppliesToTheNotes()
    {
        var notes = StageNotes();
        var plan = _sync.BuildManualTimestampSyncPlan(notes, _videoPath);

        Assert.True(plan.CanApply);
        Assert.Equal("vídeo", plan.VideoTimestampSource);
        Assert.Equal("START", plan.ReferenceNoteLabel);
        Assert.Equal("timestamp", plan.SyncMode);
        // 10:02:30.500 minus the video's 10:00:00 gives 150,500 ms.
        Assert.Equal(150_500, plan.StartOffsetMs);
        // Only notes with an absolute time get a stage time.
        Assert.Equal(new long[] { 0, 30_000 }, plan.NoteElapsedItems.Select(item => item.StageElapsedMs));

        var applied = new RecceVideoTimestampSyncApplyService().Apply(plan);
        // Apply writes the stage time both to the row and into the note's JSON.
        Assert.Equal(30_000, notes[1].StageElapsedMs);
        Assert.Equal(30_000, notes[1].Json["stageElapsedMs"]!.GetValue<long>());
        Assert.Equal(VideoCreated, DateTimeOffset.Parse(applied.VideoCreatedAt));
        Assert.Equal(2, applied.NotesUpdated);
    }

    [Fact]
    public void ManualTimestampSyncFailsWithoutNotesVideoOrNoteTimes()
    {
        Assert.Equal("Abra primeiro uma classificativa.", _sync.BuildManualTimestampSyncPlan(new List<NoteRow>(), _videoPath).Message);
        Assert.Equal("Abra primeiro o vídeo da classificativa.", _sync.BuildManualTimestampSyncPlan(StageNotes(), _videoPath + ".missing").Message);
        // A bare "5" gives no absolute time, so the plan can neither apply nor skip and says why.
        var untimed = _sync.BuildManualTimestampSyncPlan(new List<NoteRow> { Note(0, """{"order":0,"time":"5"}""") }, _videoPath);
        Assert.False(untimed.CanApply || untimed.ShouldSkip);
        Assert.Equal("Não foi possível encontrar dados de tempo suficientes nas notas.", untimed.Message);

        // A file with no movie header falls back to the file's creation time.
        File.WriteAllBytes(_videoPath, new byte[] { 0, 0, 0, 9, (byte)'f', (byte)'r', (byte)'e', (byte)'e', 0, 1 });
        Assert.True(_sync.TryGetVideoTimestamp(_videoPath, out _, out var source));
        Assert.Equal("data de criação do ficheiro", source);
    }

    [Fact]
    public void AutoLoadSyncSkipsACompleteSyncKeepsAManualOneAndRedoesItWhenForced()
    {
        var notes = StageNotes();
        // Writing stageElapsedMs into the notes makes this look like an earlier timestamp sync
        // that already ran.
        foreach (var item in _sync.BuildManualTimestampSyncPlan(notes, _videoPath).NoteElapsedItems)
            item.Note.Json["stageElapsedMs"] = item.StageElapsedMs;

        var metadata = new VideoSyncMetadataService();
        var stage = new JsonObject();
        metadata.Write(stage, new VideoSyncMetadata("timestamp", 150_500, 0, "a.mp4", VideoCreated.ToString("O"), null));
        var sync = metadata.Read(stage);
        Assert.Equal(150_500, metadata.Parse(sync).StartOffsetMs);
        // Timestamp-mode metadata is stored without a stageStartTimestamp key.
        Assert.False(sync.ContainsKey("stageStartTimestamp"));

        // Same offset, notes already mapped and no force, so auto-load skips.
        Assert.True(_sync.BuildAutoLoadTimestampSyncPlan(notes, _videoPath, sync, 150_500, force: false).ShouldSkip);
        // The untimed third note is left out of the mapping.
        var redo = _sync.BuildAutoLoadTimestampSyncPlan(notes, _videoPath, sync, 150_500, force: true);
        Assert.True(redo.CanApply);
        Assert.Equal(("timestamp-auto-load", true, 2), (redo.SyncMode, redo.ShouldResetManualAdjustment, redo.NoteElapsedItems.Count));

        // A manual sync with a 300 ms adjustment changes what auto-load does: it keeps the
        // adjustment and marks the mode as manual plus auto-load.
        metadata.Write(stage, new VideoSyncMetadata("manual", 4_000, 300, "a.mp4", null, null));
        var afterManual = _sync.BuildAutoLoadTimestampSyncPlan(notes, _videoPath, metadata.Read(stage), 4_000, force: false);
        Assert.Equal(("manual+timestamp-auto-load", false), (afterManual.SyncMode, afterManual.ShouldResetManualAdjustment));
        Assert.Equal(300, metadata.Parse(metadata.Read(stage)).ManualAdjustmentMs);

        Assert.Equal("Sem vídeo válido.", _sync.BuildAutoLoadTimestampSyncPlan(notes, "", sync, null, false).Message);
    }

    [Fact]
    public void StageTimesComeFromStoredThenAbsoluteThenRelativeTimes()
    {
        // The collection initializer appends notes 3 and 4 after the three StageNotes.
        var notes = new ObservableCollection<NoteRow>(StageNotes())
        {
            Note(3, """{"order":3,"stageElapsedMs":777,"capturedAtUtc":"2024-05-01T10:09:00Z"}"""),
            Note(4, """{"order":4}"""),
        };
        // Note 4 has no stored or note time, so the 99 set here is replaced by 0.
        notes[4].SetStageElapsedMs(99);

        new RecceVideoStageElapsedService(_sync).ComputeStageElapsedForNotes(notes);

        // Stored stageElapsedMs wins: note 3 keeps 777 despite its capture time. Then come
        // absolute times from START (30,000), then relative times ("1:02,5" gives 62,500).
        Assert.Equal(new long[] { 0, 30_000, 62_500, 777, 0 }, notes.Select(note => note.StageElapsedMs));
        // Computing stage times leaves the JSON alone, unlike Apply.
        Assert.False(notes[1].Json.ContainsKey("stageElapsedMs"));
    }

    [Fact]
    public void CaptureTimesWithoutAZoneReadUtcAsUtcAndLocalDayFirst()
    {
        // Tokyo is nine hours from UTC, so a zone wrongly applied would move times by hours.
        // ClearCachedData makes the new TZ take effect, and finally restores it.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var start = Note(0, """{"order":0,"noteKind":"START","capturedAtUtc":"2024-05-01 10:02:30"}""");
            // 10:02:30 with no zone is read as UTC: 150,000 ms after 10:00:00, with no nine-hour
            // shift.
            Assert.Equal(150_000, _sync.BuildManualTimestampSyncPlan(new List<NoteRow> { start }, _videoPath).StartOffsetMs);
            var local = Note(1, """{"order":1,"capturedAtLocal":"03/04/2024 10:00:00"}""");
            Assert.True(_sync.TryGetAbsoluteNoteTimestamp(local.Json, out var absolute));
            // For a local capture time with no zone, the absolute lookup and the millisecond
            // lookup must give the same instant.
            Assert.Equal(absolute.ToUnixTimeMilliseconds(), _sync.TryGetNoteTimeMs(local.Json));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void VideoAndStageTimesConvertThroughTheOffsetAndAdjustment()
    {
        var controller = new RecceVideoController();

        // Stage time is video time minus offset minus adjustment: 12,000 − 5,000 − 1,000 = 6,000.
        // A negative result, or a null offset, gives 0.
        Assert.Equal(6_000, controller.VideoMsToStageMs(12_000, 5_000, 1_000));
        Assert.Equal(0, controller.VideoMsToStageMs(3_000, 5_000, 1_000));
        Assert.Equal(0, controller.VideoMsToStageMs(12_000, null, 0));
        // The reverse adds both back: 6,000 + 5,000 + 1,000 = 12,000. The case below with a null
        // offset and a −4,000 adjustment gives 0.
        Assert.Equal(12_000, controller.StageMsToVideoMs(6_000, 5_000, 1_000));
        Assert.Equal(0, controller.StageMsToVideoMs(1_000, null, -4_000));
        // Negative times clamp to 0 and times past the duration clamp to it. A duration of 0
        // leaves 500 unclamped.
        Assert.Equal((0L, 500L, 900L), (controller.ClampVideoMs(-5, 900), controller.ClampVideoMs(500, 0), controller.ClampVideoMs(1_000, 900)));
    }

    [Fact]
    public void OverlayShowsTheComingNoteInRecceModeAndThePreviewBetweenNotesInStageMode()
    {
        var notes = new[] { Note(0, """{"order":0,"stageElapsedMs":10000}"""), Note(1, """{"order":1,"stageElapsedMs":14000}""") };
        var controller = new RecceVideoController();

        // In recce mode, 8,000 ms shows the coming note at 10,000, and 10,001 shows nothing. In
        // stage mode, 10,500 shows the note at 14,000, and 13,500 shows nothing.
        Assert.Same(notes[0], controller.FindOverlayCandidate(notes, "recce", 8_000).note);
        Assert.Null(controller.FindOverlayCandidate(notes, "recce", 10_001).note);
        Assert.Same(notes[1], controller.FindOverlayCandidate(notes, "stage", 10_500).note);
        Assert.Null(controller.FindOverlayCandidate(notes, "stage", 13_500).note);
        // At 20,000 ms, past every note, the active note is the last one, at 14,000.
        Assert.Same(notes[1], controller.FindPlaybackActiveNote(notes, 20_000));
    }

    [Fact]
    public void OverlayRedrawsOnlyOnAChangeOrWhenForcedAndHidesOnce()
    {
        var overlay = new RecceVideoOverlayStateService();

        // Hiding when nothing is shown needs no redraw. A new note or new text does, and so does
        // force with unchanged content.
        Assert.False(overlay.ShouldRedraw(null, "", false));
        Assert.True(overlay.ShouldRedraw(3, "120 L4", false));
        Assert.False(overlay.ShouldRedraw(3, "120 L4", false));
        Assert.True(overlay.ShouldRedraw(3, "120 L4", true));
        Assert.True(overlay.ShouldRedraw(3, "120 L5", false));
        // Reset forgets what is shown, so the next hide needs no redraw and the old text redraws
        // again.
        overlay.Reset();
        Assert.False(overlay.ShouldRedraw(null, "", false));
        Assert.True(overlay.ShouldRedraw(3, "120 L5", false));
    }

    [Fact]
    public void EngineIsLibVlcThenWpfFallbackThenAReadyWebView()
    {
        // Priority is LibVLC, then the WPF fallback, then the WebView only when it is ready,
        // otherwise none.
        Assert.Equal(RecceVideoEngineKind.LibVlc, RecceVideoEngineStateService.Determine(true, true, true));
        Assert.Equal(RecceVideoEngineKind.WpfFallback, RecceVideoEngineStateService.Determine(false, true, true));
        Assert.Equal(RecceVideoEngineKind.Html5WebView, RecceVideoEngineStateService.Determine(false, false, true));
        Assert.Equal(RecceVideoEngineKind.None, RecceVideoEngineStateService.Determine(false, false, false));
        Assert.Equal("Sem vídeo", RecceVideoStateTextService.BuildVideoFileStateText(null, RecceVideoEngineKind.LibVlc));
        Assert.Equal("Vídeo: a.mp4 · modo alternativo", RecceVideoStateTextService.BuildVideoFileStateText("a.mp4", RecceVideoEngineKind.WpfFallback));
    }

    [Fact]
    public void DeferredVlcCallbackRunsOnlyForTheSamePlayerAndFile()
    {
        var player = new object();

        // Only the same player, the same file, the first flag false and the second true allow the
        // callback. Changing any one of them, or null players, refuses it.
        Assert.True(RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer(player, player, false, true, "a.mp4", "a.mp4"));
        Assert.False(RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer(player, player, true, true, "a.mp4", "a.mp4"));
        Assert.False(RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer(player, player, false, false, "a.mp4", "a.mp4"));
        Assert.False(RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer(player, new object(), false, true, "a.mp4", "a.mp4"));
        Assert.False(RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer(player, player, false, true, "a.mp4", "b.mp4"));
        Assert.False(RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer<object>(null, null, false, true, null, null));
    }

    [Fact]
    public void WebCommandsAreJsonTheVideoPageHandles()
    {
        var sent = new List<JsonObject>();
        // Each command is serialized and parsed back, so the assertions see the exact JSON the
        // page would get.
        var commands = new RecceVideoWebViewCommandService(command => sent.Add(JsonNode.Parse(JsonSerializer.Serialize(command))!.AsObject()));

        commands.LoadVideo("file:///C:/v/a.mp4", "a.mp4", 90, true);
        // A null overlay text is sent as an empty string.
        commands.SetOverlay(null!, false);
        commands.Pause();
        commands.Play();
        commands.Seek(1_234);
        commands.Refresh();
        commands.SetRate(0.5);
        commands.SetRotation(180);
        commands.SetMute(false);

        // Property names and order are fixed: command, url, fileName, rotationDegrees, muted.
        Assert.Equal("""{"command":"loadVideo","url":"file:///C:/v/a.mp4","fileName":"a.mp4","rotationDegrees":90,"muted":true}""", sent[0].ToJsonString());
        Assert.Equal("", sent[1]["text"]!.GetValue<string>());
        // Index 4 is Seek, which sends its position as timeMs.
        Assert.Equal(1_234, sent[4]["timeMs"]!.GetValue<long>());
        var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "RecceVideo.html"));
        // The page copied to the build output must have a case for every command name sent,
        // written with four-space indent and ": ".
        Assert.All(sent, command => Assert.Contains("    " + command["command"] + ": ", page));
    }
}
