/*
 * Plays the stage video on one of three playback engines and keeps the rest of the window in step
 * with it. LoadVideoFile hands the file to whichever engine CurrentVideoEngine picks. If that
 * engine reports a failure, OnVideoEngineFailed turns it off and reloads the same path on the next
 * engine. When the engine reports the file open, OnVideoOpened marks it loaded and runs the
 * automatic timestamp sync. After that, each timer tick reads the engine's time, clamps it,
 * converts it to stage time using the start offset and manual adjustment, and moves the slider,
 * map marker, followed note and overlay from it. Seeks from a picked note convert the other way,
 * from stage time to video time. The sync fields are shared by all these paths and are written
 * back into the current stage's JSON whenever they change.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The stage video: opening it on the first engine that works (LibVLC, the web page, the WPF
/// player), playback, the notes and overlay that follow it, seeks from a picked note, and the
/// timestamp or manual sync stored with the stage.
/// </summary>
public partial class MainWindow
{
    private const double VideoOverlayNoteFontSize = 28;
    private const string NoteHandwritingFontFamily = "Segoe Print";
    /// <summary>A picked note is sought this long before its time, as the overlay shows it.</summary>
    private const long VideoNotePrerollMs = 2000;
    /// <summary>
    /// Passed to the WPF player's rotate transform and to the web page's load command; the LibVLC
    /// load path does not use it.
    /// </summary>
    private const int VideoRotationDegrees = 0;
    /// <summary>
    /// Passed to the WPF and web page loads only; LibVLC gets no mute setting here.
    /// </summary>
    private const bool VideoMuted = false;

    private readonly RecceVideoWebViewCommandService _videoWebViewCommandService;
    private readonly RecceVideoStageElapsedService _videoStageElapsedService;
    /// <summary>
    /// Stays null when LibVLC failed to start; the Closed handler and every call below use null
    /// checks or the CanUseLibVlc test before touching it.
    /// </summary>
    private LibVLC? _libVlc;
    private MediaPlayer? _vlcMediaPlayer;
    /// <summary>
    /// Cleared when LibVLC throws at startup or reports a failure on a file, so CurrentVideoEngine
    /// stops choosing it for later loads.
    /// </summary>
    private bool _useVlcVideoEngine;
    /// <summary>
    /// Set when no engine is usable at load time, or when the web page failed on a file; either way
    /// the next load goes to the WPF player.
    /// </summary>
    private bool _useWpfVideoFallback;
    /// <summary>
    /// Set only by the page's "ready" message; stop, speed and overlay-hide commands are sent to
    /// the page only after this.
    /// </summary>
    private bool _videoWebViewReady;
    /// <summary>
    /// Empty when no video is open; OnVideoOpened and OnVideoEngineFailed test it, and deferred
    /// LibVLC callbacks compare it against the path captured when they fired.
    /// </summary>
    private string _currentVideoPath = string.Empty;
    private bool _isVideoLoaded;
    private bool _isVideoPlaying;
    private long _videoDurationMs;
    private long _videoCurrentMs;
    /// <summary>
    /// The web page gives no position on demand, so GetCurrentVideoMs returns the last time the
    /// page reported (or the target of the last seek).
    /// </summary>
    private long _webVideoTimeMs;
    /// <summary>
    /// Video time of the stage start; null means unsynced, which turns off note following, note
    /// seeks, the manual adjust buttons and the overlay during playback.
    /// </summary>
    private long? _videoStartOffsetMs;
    /// <summary>
    /// Passed with the start offset to every video and stage time conversion; changed by the adjust
    /// buttons and by setting the start again over an existing sync.
    /// </summary>
    private long _manualVideoAdjustmentMs;
    /// <summary>
    /// Latest user slider value; the debounce timer is restarted on each change, so only a pause in
    /// slider movement lets it fire.
    /// </summary>
    private long? _pendingSliderSeekMs;
    private bool _isDraggingVideoSlider;
    /// <summary>
    /// True while code writes the slider, so the ValueChanged handler does not treat that write as
    /// a user seek.
    /// </summary>
    private bool _updatingVideoSlider;
    private string _videoSyncMode = string.Empty;
    private string _videoCreatedAtIso = string.Empty;
    private string? _lastStageStartTimestampIso;
    /// <summary>
    /// The note the user picked; while it says to hold, FollowPlaybackActiveNote leaves the
    /// selection alone even as playback reaches other notes.
    /// </summary>
    private PendingUserNoteSelectionIntent? _pendingUserNoteSelectionIntent;
    private Window? _videoNoteOverlayWindow;
    /// <summary>
    /// Whether the LibVLC overlay window should be visible; RefreshVideoNoteOverlayPlacement hides
    /// the window whenever this is false.
    /// </summary>
    private bool _videoNoteOverlayWindowShown;

    /// <summary>
    /// Recomputed on every read from the flags, so clearing a flag changes the engine for the next
    /// load and makes events from the old engine fail the CurrentVideoEngine checks.
    /// </summary>
    private RecceVideoEngineKind CurrentVideoEngine => RecceVideoEngineStateService.Determine(
        RecceVideoEngineLoadService.CanUseLibVlc(_useVlcVideoEngine, _libVlc, _vlcMediaPlayer, VlcVideoView),
        _useWpfVideoFallback,
        _videoWebViewReady);

    private RecceVideoEngineKind GetActiveVideoEngine() => CurrentVideoEngine;

    /// <summary>
    /// Starts LibVLC (off when libvlc is missing) and the two other engines' surfaces: the web
    /// page shipped beside the program and the WPF player's events. LibVLC is disposed on close.
    /// </summary>
    private void InitializeVlcVideoEngine()
    {
        // Any exception here leaves LibVLC off and is logged; the web page and WPF player are
        // still wired below, so video keeps working without it.
        try
        {
            Core.Initialize();
            _libVlc = new LibVLC();
            _vlcMediaPlayer = new MediaPlayer(_libVlc);
            // Captured in a local variable so each callback carries the player that raised it,
            // which RunVlcCallback compares with the current one.
            var player = _vlcMediaPlayer;
            // The length can arrive after Playing; this assigns the duration directly, while
            // OnVideoOpened only ever raises it.
            player.LengthChanged += (_, e) => RunVlcCallback(player, () => _videoDurationMs = e.Length);
            player.Playing += (_, _) => RunVlcCallback(player, OnVlcPlaying);
            player.EndReached += (_, _) => RunVlcCallback(player, OnVideoEnded);
            player.EncounteredError += (_, _) => RunVlcCallback(player, () => OnVideoEngineFailed(RecceVideoEngineKind.LibVlc, "libvlc"));
            _useVlcVideoEngine = true;
        }
        catch (Exception ex)
        {
            _useVlcVideoEngine = false;
            RecceDiagnosticsService.LogException("Video / LibVLC", ex);
        }

        // Registered even when LibVLC failed to start; the null-conditional calls skip whatever
        // was never created.
        Closed += (_, _) =>
        {
            _vlcMediaPlayer?.Stop();
            _vlcMediaPlayer?.Dispose();
            _libVlc?.Dispose();
            _videoNoteOverlayWindow?.Close();
        };
        // Duration is 0 when the media has no time span; OnVideoOpened keeps whichever is larger,
        // this value or the one already known.
        VideoPlayer.MediaOpened += (_, _) => OnVideoOpened(RecceVideoEngineKind.WpfFallback,
            VideoPlayer.NaturalDuration.HasTimeSpan ? (long)VideoPlayer.NaturalDuration.TimeSpan.TotalMilliseconds : 0);
        VideoPlayer.MediaFailed += (_, e) => OnVideoEngineFailed(RecceVideoEngineKind.WpfFallback, e.ErrorException?.Message ?? "");
        VideoPlayer.MediaEnded += (_, _) => OnVideoEnded();
        VideoWebView.WebMessageReceived += VideoWebView_WebMessageReceived;
        // Loads the player page from the Assets folder next to the program; it answers with a
        // "ready" message once it can take commands.
        VideoWebView.Source = new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "RecceVideo.html"));
    }

    /// <summary>
    /// LibVLC raises its events on its own threads; the work runs on the window's thread only
    /// while the same player still plays the same file.
    /// </summary>
    private void RunVlcCallback(MediaPlayer player, Action callback)
    {
        // The path is read now, when the event fires, so a callback that reaches the UI thread
        // after another file was loaded finds a different path and is dropped.
        var path = _currentVideoPath;
        Dispatcher.BeginInvoke(() =>
        {
            if (RecceDeferredVideoCallbackGuard.CanUseExpectedPlayer(player, _vlcMediaPlayer, _isWindowClosing,
                    CurrentVideoEngine == RecceVideoEngineKind.LibVlc, path, _currentVideoPath))
            {
                callback();
            }
        });
    }

    private void OnVlcPlaying()
    {
        // Playing also fires on every resume; only the first one after a load, before
        // _isVideoLoaded is set, counts as the file opening.
        if (_isVideoLoaded || _vlcMediaPlayer == null)
            return;

        // A new file opens paused on its first frame, as on the other engines.
        _vlcMediaPlayer.SetPause(true);
        // The length may still be 0 here; the later LengthChanged callback sets the real duration.
        OnVideoOpened(RecceVideoEngineKind.LibVlc, _vlcMediaPlayer.Length);
    }

    /// <summary>
    /// Does nothing while the WebView2 core is not created yet.
    /// </summary>
    private void PostVideoCommand(object command) =>
        VideoWebView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(command));

    private void VideoWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var message = JsonNode.Parse(e.WebMessageAsJson) as JsonObject;
        var type = JsonNodeValueService.GetString(message, "type");
        // Reads a numeric field as whole milliseconds, truncating any fraction; a missing field
        // gives 0.
        long Ms(string key) => (long)(JsonNodeValueService.GetDouble(message, key) ?? 0);
        // "ready" is accepted whichever engine is active, because it only reports that the page
        // can take commands.
        if (type == "ready")
        {
            _videoWebViewReady = true;
            return;
        }

        // Other messages count only while the web page is the active engine, so a page left over
        // from an earlier load cannot change another engine's state.
        if (CurrentVideoEngine != RecceVideoEngineKind.Html5WebView)
            return;

        switch (type)
        {
            case "loaded":
                OnVideoOpened(RecceVideoEngineKind.Html5WebView, Ms("durationMs"));
                break;
            case "time":
                _webVideoTimeMs = Ms("timeMs");
                // The duration only grows, so a report of 0 before the page has the metadata does
                // not erase a known length.
                _videoDurationMs = Math.Max(_videoDurationMs, Ms("durationMs"));
                break;
            case "ended":
                OnVideoEnded();
                break;
            case "error":
                OnVideoEngineFailed(RecceVideoEngineKind.Html5WebView, JsonNodeValueService.GetString(message, "message"));
                break;
        }
    }

    private void OpenVideo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Abrir vídeo da classificativa",
            Filter = "Vídeo (*.mp4;*.mov;*.m4v;*.avi;*.mkv)|*.mp4;*.mov;*.m4v;*.avi;*.mkv|Todos os ficheiros (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) == true)
            LoadVideoFile(dialog.FileName);
    }

    /// <summary>
    /// statusText replaces the loading text when given, for example the fallback notice that
    /// OnVideoEngineFailed passes in.
    /// </summary>
    private void LoadVideoFile(string path, string? statusText = null)
    {
        var engine = CurrentVideoEngine;
        // With no usable engine, the WPF player is switched on and used, so a load always has a
        // surface to play on.
        if (engine == RecceVideoEngineKind.None)
        {
            _useWpfVideoFallback = true;
            engine = RecceVideoEngineKind.WpfFallback;
        }

        // Stopping first clears _isVideoLoaded and the duration, so the new file's open event is
        // accepted and the old file's numbers do not carry over.
        StopVideoPlayback();
        // Set before starting the engine because the open and failure handlers, and LibVLC
        // callbacks, compare against this path.
        _currentVideoPath = path;
        RecceVideoEngineLoadService.ActivateSurface(engine, VlcVideoView, VideoWebView, VideoPlayer);
        RecceVideoEngineLoadService.PrepareLoadingUi(VideoLoadingText, VideoPlayPauseButton, engine);
        VideoLoadingText.Text = statusText ?? VideoLoadingText.Text;
        UpdateVideoFileState(RecceVideoEngineLoadService.FileName(path));
        try
        {
            switch (engine)
            {
                case RecceVideoEngineKind.LibVlc:
                    // LibVLC renders into the panel's native window, so the handle is set before
                    // playback starts.
                    _vlcMediaPlayer!.Hwnd = VlcVideoPanel.Handle;
                    RecceVideoEngineLoadService.StartLibVlcPlayback(_libVlc!, _vlcMediaPlayer, path);
                    _vlcMediaPlayer.SetRate((float)_videoPlaybackRate);
                    break;
                case RecceVideoEngineKind.WpfFallback:
                    RecceVideoEngineLoadService.PrepareWpfFallbackPlayback(VideoPlayer, path, _videoPlaybackRate, VideoMuted,
                        () => VideoPlayer.LayoutTransform = new System.Windows.Media.RotateTransform(VideoRotationDegrees), Dispatcher);
                    break;
                default:
                    _videoWebViewCommandService.LoadVideo(RecceVideoEngineLoadService.BuildWebViewFileUri(path), RecceVideoEngineLoadService.FileName(path), VideoRotationDegrees, VideoMuted);
                    _videoWebViewCommandService.SetRate(_videoPlaybackRate);
                    break;
            }
        }
        catch (FileNotFoundException ex)
        {
            VideoLoadingText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            // Any other exception enters the same fallback chain as an error reported by the
            // engine.
            OnVideoEngineFailed(engine, ex.Message);
        }
    }

    /// <summary>
    /// LibVLC falls to the web page (or, when it is not ready, the WPF player), the web page to
    /// the WPF player; the WPF player is the last one.
    /// </summary>
    private void OnVideoEngineFailed(RecceVideoEngineKind engine, string detail)
    {
        RecceDiagnosticsService.LogWarning("Video / engine", engine + ": " + detail);
        // Gives up when the last engine has failed, or when nothing is open, e.g. a late error
        // after the path was cleared; the window then shows the failure instead of retrying.
        if (engine == RecceVideoEngineKind.WpfFallback || string.IsNullOrWhiteSpace(_currentVideoPath))
        {
            StopVideoPlayback();
            _currentVideoPath = string.Empty;
            UpdateVideoFileState(null);
            VideoLoadingText.Visibility = Visibility.Visible;
            VideoLoadingText.Text = RecceDialogTextService.VideoOpenFailed(detail);
            return;
        }

        if (engine == RecceVideoEngineKind.LibVlc)
            _useVlcVideoEngine = false;
        else
            _useWpfVideoFallback = true;

        var path = _currentVideoPath;
        // The reload is posted at Background priority instead of being called here, so it runs
        // after the current handler, possibly an engine event, has returned.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => LoadVideoFile(path, RecceVideoEngineLoadService.FallbackText(engine)));
    }

    private void OnVideoOpened(RecceVideoEngineKind engine, long durationMs)
    {
        // Ignores repeated open events, events from an engine that is no longer current, and opens
        // that arrive after the file was closed.
        if (_isVideoLoaded || engine != CurrentVideoEngine || string.IsNullOrWhiteSpace(_currentVideoPath))
            return;

        _isVideoLoaded = true;
        _videoDurationMs = Math.Max(_videoDurationMs, durationMs);
        VideoLoadingText.Visibility = Visibility.Collapsed;
        ApplyVideoSurfaceAspectLayout();
        UpdateVideoFileState(RecceVideoEngineLoadService.FileName(_currentVideoPath));
        UpdateVideoSyncState(GetSelectedNoteRow());
        // Runs after _isVideoLoaded is set, because ApplyAutoLoadTimestampSync returns early
        // without it.
        ApplyAutoLoadTimestampSync();
        // Forces the overlay to redraw but does not follow the active note, so opening a file does
        // not change the selected note.
        UpdateUiFromVideoTime(GetCurrentVideoMs(), true, false);
    }

    private void OnVideoEnded()
    {
        // Only the playback state changes; the file stays loaded, so the user can seek back or
        // play again.
        _isVideoPlaying = false;
        _videoTimeline.Stop();
        VideoPlayPauseButton.Content = "\uE768";
    }

    /// <summary>
    /// Stops all three engines whichever one is current, so switching engines cannot leave an
    /// earlier one playing; the page is paused only once it is ready.
    /// </summary>
    private void StopVideoPlayback()
    {
        _isVideoLoaded = false;
        _isVideoPlaying = false;
        _videoDurationMs = 0;
        _videoCurrentMs = 0;
        _webVideoTimeMs = 0;
        _pendingSliderSeekMs = null;
        // A hold from a note picked on the previous file must not block note following on the next
        // one.
        _pendingUserNoteSelectionIntent = null;
        _videoTimeline.Stop();
        _activeNoteController.Reset();
        _vlcMediaPlayer?.Stop();
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
        if (_videoWebViewReady)
            _videoWebViewCommandService.Pause();

        HideVideoNoteOverlayUi();
        VideoPlayPauseButton.Content = "\uE768";
    }

    private void ClearVideoForNewProject()
    {
        // Unlike StopVideoPlayback alone, this also forgets the path and every sync value, so
        // nothing from the previous project is used or written back.
        StopVideoPlayback();
        _currentVideoPath = string.Empty;
        _videoStartOffsetMs = null;
        _manualVideoAdjustmentMs = 0;
        _videoSyncMode = string.Empty;
        _videoCreatedAtIso = string.Empty;
        _lastStageStartTimestampIso = null;
        VideoLoadingText.Visibility = Visibility.Collapsed;
        UpdateVideoFileState(null);
    }

    private void VideoPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (!_isVideoLoaded)
            return;

        if (_isVideoPlaying)
        {
            // Pausing goes through the same method used when a card is edited.
            PauseVideoForCardEditing();
            return;
        }

        // The current position and rate are passed so the timeline can keep time from this point.
        RecceVideoPlaybackControlService.Play(GetActiveVideoEngine(), _vlcMediaPlayer, VideoPlayer, _videoWebViewCommandService, _videoTimeline, GetCurrentVideoMs(), _videoPlaybackRate);
        _isVideoPlaying = true;
        VideoPlayPauseButton.Content = "\uE769";
    }

    private void VideoPositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingVideoSlider)
            return;

        // Slider values are video milliseconds, since UpdateUiFromVideoTime sets Maximum to the
        // duration.
        _pendingSliderSeekMs = (long)e.NewValue;
        // Stopping and restarting resets the debounce interval on every change.
        _videoSliderSeekDebounceTimer.Stop();
        _videoSliderSeekDebounceTimer.Start();
    }

    private void VideoPositionSlider_DragStarted(object sender, DragStartedEventArgs e) => _isDraggingVideoSlider = true;

    private void VideoPositionSlider_DragCompleted(object sender, DragCompletedEventArgs e) => _isDraggingVideoSlider = false;

    private void VideoSpeed_Click(object sender, RoutedEventArgs e)
    {
        // Cycles through the rate table and wraps after the last entry; with four rates, index 3
        // goes back to 0.
        _videoPlaybackRateIndex = (_videoPlaybackRateIndex + 1) % _videoPlaybackRates.Length;
        _videoPlaybackRate = _videoPlaybackRates[_videoPlaybackRateIndex];
        // Every engine gets the new rate, not just the current one, so a later fallback plays at
        // the same speed.
        _vlcMediaPlayer?.SetRate((float)_videoPlaybackRate);
        VideoPlayer.SpeedRatio = _videoPlaybackRate;
        // A running timeline is restarted from the current position at the new rate so it keeps
        // matching the video.
        if (_videoTimeline.IsActive)
            _videoTimeline.Start(GetCurrentVideoMs(), _videoPlaybackRate);
        if (_videoWebViewReady)
            _videoWebViewCommandService.SetRate(_videoPlaybackRate);

        UpdateVideoSpeedButton();
    }

    private void UpdateVideoSpeedButton() =>
        VideoSpeedButton.Content = _videoPlaybackRate.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    private void VideoNoteMode_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag falls back to "recce" mode.
        _videoNoteMode = (sender as FrameworkElement)?.Tag as string ?? "recce";
        UpdateVideoModeButtons();
        // Forces a redraw so the overlay switches to the new mode's note right away, even while
        // paused.
        UpdateUiFromVideoTime(GetCurrentVideoMs(), true, false);
    }

    private void UpdateVideoModeButtons()
    {
        VideoRecceModeButton.IsChecked = _videoNoteMode == "recce";
        VideoStageModeButton.IsChecked = _videoNoteMode == "stage";
    }

    private void VideoTimer_Tick(object? sender, EventArgs e)
    {
        if (!_isVideoLoaded)
            return;

        var videoMs = GetCurrentVideoMs();
        // Refreshes while playing, or while paused when the time has moved, e.g. after a seek
        // lands, and only when the sync service, given the drag flag, allows it.
        if ((_isVideoPlaying || videoMs != _videoCurrentMs)
            && _videoMapNoteSyncService.ShouldUpdateFromVideoTime(_isVideoLoaded, _isDraggingVideoSlider))
        {
            UpdateUiFromVideoTime(videoMs, false, true);
        }
    }

    private long GetCurrentVideoMs()
    {
        // LibVLC and the WPF player are read live; the web page gives its last reported time; with
        // no engine the time is 0.
        long videoMs = CurrentVideoEngine switch
        {
            RecceVideoEngineKind.LibVlc => _vlcMediaPlayer?.Time ?? 0,
            RecceVideoEngineKind.WpfFallback => (long)VideoPlayer.Position.TotalMilliseconds,
            RecceVideoEngineKind.Html5WebView => _webVideoTimeMs,
            _ => 0
        };
        return _videoController.ClampVideoMs(videoMs, _videoDurationMs);
    }

    /// <summary>
    /// Moves the player only; the next timer tick sees the new time and updates the window.
    /// </summary>
    private void SetVideoPositionOnly(long positionMs)
    {
        // Clamped to the known duration first, so out-of-range targets such as a note past the
        // video's end go to the nearest valid time.
        positionMs = _videoController.ClampVideoMs(positionMs, _videoDurationMs);
        switch (CurrentVideoEngine)
        {
            case RecceVideoEngineKind.LibVlc when _vlcMediaPlayer != null:
                _vlcMediaPlayer.Time = positionMs;
                break;
            case RecceVideoEngineKind.WpfFallback:
                VideoPlayer.Position = TimeSpan.FromMilliseconds(positionMs);
                // The WPF timeline runs its own clock, so it is restarted from the new position
                // when it is running.
                if (_videoTimeline.IsActive)
                    _videoTimeline.Start(positionMs, _videoPlaybackRate);
                break;
            case RecceVideoEngineKind.Html5WebView:
                _videoWebViewCommandService.Seek(positionMs);
                // Set at once so GetCurrentVideoMs returns the target before the page reports its
                // next time.
                _webVideoTimeMs = positionMs;
                break;
        }
    }

    private void UpdateUiFromVideoTime(long videoMs, bool forceOverlayRefresh, bool followActiveNote)
    {
        _videoCurrentMs = videoMs;
        // The plan turns video time into stage time; the WPF flag, playing state and timeline
        // delegate are passed so the plan can use the timeline's own time.
        var plan = _videoMapNoteSyncService.BuildSyncPlan(
            videoMs,
            CurrentVideoEngine == RecceVideoEngineKind.WpfFallback,
            _isVideoPlaying,
            _videoTimeline.IsActive,
            () => VideoMsToStageMs(_videoTimeline.CurrentVideoMs),
            VideoMsToStageMs);
        // The guard flag is raised around both writes so the ValueChanged handler does not start a
        // seek back to the same time.
        _updatingVideoSlider = true;
        VideoPositionSlider.Maximum = _videoDurationMs;
        VideoPositionSlider.Value = videoMs;
        _updatingVideoSlider = false;
        // For example, 65400 ms of 600000 shows as "01:05.4 / 10:00.0".
        VideoTimeText.Text = FormatMs(videoMs) + " / " + FormatMs(_videoDurationMs);
        UpdateLiveVideoPositionOnMap(plan.StageMs);
        // Without a sync every video time is stage time 0, so nothing follows the notes.
        if (!_videoStartOffsetMs.HasValue)
            return;

        if (followActiveNote)
            FollowPlaybackActiveNote(plan.StageMs);

        UpdateVideoNoteOverlay(GetSelectedNoteRow(), forceOverlayRefresh, plan.StageMs);
    }

    private void FollowPlaybackActiveNote(long stageMs)
    {
        // While a user pick is held, playback does not override the selection; once the hold ends
        // it is discarded and following resumes.
        if (_pendingUserNoteSelectionIntent != null)
        {
            if (_pendingUserNoteSelectionIntent.ShouldHoldSelection(stageMs))
                return;

            _pendingUserNoteSelectionIntent = null;
        }

        var active = _videoController.FindPlaybackActiveNote(_notes, stageMs);
        // The controller decides whether the found note becomes active, given the load, sync and
        // playing state; nothing changes when it declines or gives no note.
        if (!_activeNoteController.TryActivate(active, _isVideoLoaded, _videoStartOffsetMs.HasValue, _isVideoPlaying, false, out var note) || note == null)
            return;

        // Selects the card, then the map marker, then rewrites the sync line with the note's video
        // time.
        ApplyExternalNoteSelection(note);
        SelectNoteOnMap(note.RowKey);
        UpdateVideoSyncState(note);
    }

    private void SeekVideoForNote(NoteRow row, bool userSelection, string source)
    {
        if (!_isVideoLoaded || !_videoStartOffsetMs.HasValue || row.IsDeleted)
            return;

        // Starts the video before the note's time: a note at 5000 ms is sought to stage 3000 ms,
        // and one at 1500 ms to 0, never below.
        var prerollStageMs = Math.Max(0, row.StageElapsedMs - VideoNotePrerollMs);
        // Only picks made by the user set a hold; other seeks leave note following free to change
        // the selection.
        if (userSelection)
            _pendingUserNoteSelectionIntent = new PendingUserNoteSelectionIntent(row, source, row.StageElapsedMs, prerollStageMs);

        // The clamped target is sent to the engine; the next timer tick notices the time change
        // and updates the window.
        SetVideoPositionOnly(_videoController.StageMsToVideoMs(prerollStageMs, _videoStartOffsetMs, _manualVideoAdjustmentMs));
        RecceDiagnosticsService.LogNoteOperation("video-seek", row, "source=" + source);
    }

    private long VideoMsToStageMs(long videoMs) =>
        _videoController.VideoMsToStageMs(videoMs, _videoStartOffsetMs, _manualVideoAdjustmentMs);

    private static string FormatMs(long ms)
    {
        // Negative times show as zero, minutes do not wrap at an hour, and tenths are cut off, not
        // rounded: 3723456 ms gives "62:03.4".
        var time = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return ((int)time.TotalMinutes).ToString("00", CultureInfo.InvariantCulture) + ":" +
               time.Seconds.ToString("00", CultureInfo.InvariantCulture) + "." +
               (time.Milliseconds / 100).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Always carries a sign: -1500 gives "-00:01.5" and 0 gives "+00:00.0".
    /// </summary>
    private static string FormatSignedMs(long ms) => (ms < 0 ? "-" : "+") + FormatMs(Math.Abs(ms));

    private void UpdateVideoSyncState(NoteRow? row)
    {
        // Shows the start offset, the adjustment when it is not zero, and the selected note's
        // video time worked out from both.
        var text = !_videoStartOffsetMs.HasValue
            ? "Vídeo por sincronizar"
            : "Início no vídeo " + FormatSignedMs(_videoStartOffsetMs.Value)
              + (_manualVideoAdjustmentMs != 0 ? " · ajuste " + FormatSignedMs(_manualVideoAdjustmentMs) : "")
              + (row == null ? "" : $" · Nota {row.DisplayIndex.ToString(CultureInfo.InvariantCulture)} em {FormatMs(_videoController.StageMsToVideoMs(row.StageElapsedMs, _videoStartOffsetMs, _manualVideoAdjustmentMs))}");
        VideoSyncStateText.Text = text + RecceVideoEngineStateService.SyncStateEngineText(CurrentVideoEngine);
    }

    private void UpdateVideoNoteOverlay(NoteRow? row, bool forceRefresh = false, long? stageMs = null)
    {
        // During playback the overlay shows the stage-time candidate for the current mode; called
        // without a stage time, it shows the given row.
        var note = stageMs.HasValue ? _videoController.FindOverlayCandidate(_notes, _videoNoteMode, stageMs.Value).note : row;
        if (note == null || note.IsDeleted || !_isVideoLoaded || _layoutMode.VideoPanelHidden || MainLayoutGrid.Visibility != Visibility.Visible)
        {
            // The state service is asked with an empty key and text, so hiding is repeated only
            // when it sees a change or the refresh is forced.
            if (_videoOverlayStateService.ShouldRedraw(null, string.Empty, forceRefresh))
                HideVideoNoteOverlayUi();
            return;
        }

        var parts = new[] { note.PartialDistance > 0 ? note.PartialDistance.ToString("0.##", CultureInfo.InvariantCulture) : "", note.DirectionGrade, note.Annotation1EditText, note.Annotation2EditText, note.Annotation3EditText };
        // Blank parts are dropped and the rest trimmed and joined by two spaces; distance 120,
        // grade "R4" and one annotation "cuidado" give "120  R4  cuidado".
        var text = string.Join("  ", parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
        // Skips the redraw when the same note and text are already shown, unless the refresh is
        // forced.
        if (!_videoOverlayStateService.ShouldRedraw(note.RowKey, text, forceRefresh))
            return;

        switch (CurrentVideoEngine)
        {
            case RecceVideoEngineKind.Html5WebView:
                _videoWebViewCommandService.SetOverlay(text, true);
                break;
            case RecceVideoEngineKind.LibVlc:
                // Created on first use and kept for later notes; the Closed handler closes it.
                _videoNoteOverlayWindow ??= CreateVideoNoteOverlayWindow();
                // The cast chain follows the layout built in CreateVideoNoteOverlayWindow: a
                // Border around a horizontal StackPanel.
                FillVideoNoteOverlayPanel((StackPanel)((Border)_videoNoteOverlayWindow.Content).Child, note);
                _videoNoteOverlayWindowShown = true;
                RefreshVideoNoteOverlayPlacement(true);
                break;
            default:
                // The WPF fallback engine draws in the window's own overlay, since WPF content can
                // be layered over its player.
                FillVideoNoteOverlayPanel(VideoNoteOverlayPanel, note);
                VideoNoteOverlayBorder.Visibility = Visibility.Visible;
                break;
        }

        // A note shown outside playback (picked or edited) stays for the hide timer's 2 s.
        _videoNoteOverlayHideTimer.Stop();
        // Only a note shown without a stage time starts the hide timer; during playback the next
        // tick decides what to show.
        if (!stageMs.HasValue)
            _videoNoteOverlayHideTimer.Start();
    }

    private void FillVideoNoteOverlayPanel(StackPanel panel, NoteRow note)
    {
        panel.Children.Clear();
        // Scales the overlay from a 360-unit-high surface, limited to 0.6–2: height 720 gives 2,
        // height 180 gives 0.6.
        var scale = Math.Clamp(VideoSurfaceBorder.ActualHeight / 360d, 0.6d, 2d);
        AddOverlayNoteText((note.PartialDistance > 0 ? note.PartialDistance.ToString("0.##", CultureInfo.InvariantCulture) + " " : "") + note.DirectionGrade, panel, scale);
        // Pairs each suffix text with its annotation text, in slot order 1 to 3.
        var annotations = new[] { (note.Suffix1TextOnly, note.Annotation1EditText), (note.Suffix2TextOnly, note.Annotation2EditText), (note.Suffix3TextOnly, note.Annotation3EditText) };
        for (var index = 0; index < annotations.Length; index++)
        {
            // index + 1 is the annotation slot number; only symbols that have a drawing are passed
            // on to be drawn.
            var symbols = ResolveSymbolDefinitionsForAnnotation(note.Json, index + 1, annotations[index].Item2).Where(symbol => symbol.HasDrawing).ToList();
            AddOverlayAnnotation(annotations[index].Item1, symbols, panel, scale);
        }
    }

    /// <summary>
    /// LibVLC draws into its own child window, over which WPF cannot draw, so its overlay is a
    /// borderless window owned by this one and kept over the video surface.
    /// </summary>
    private Window CreateVideoNoteOverlayWindow() => new()
    {
        Owner = this,
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = System.Windows.Media.Brushes.Transparent,
        ShowInTaskbar = false,
        ShowActivated = false,
        IsHitTestVisible = false,
        ResizeMode = ResizeMode.NoResize,
        SizeToContent = SizeToContent.WidthAndHeight,
        Content = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0, 0, 0)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 4, 14, 4),
            Child = new StackPanel { Orientation = Orientation.Horizontal }
        }
    };

    /// <summary>
    /// Moves and activation place the overlay window at once; resizes wait until the layout has
    /// settled, then fit the video surface to 16:9 first.
    /// </summary>
    private void RefreshVideoNoteOverlayPlacement(bool immediate)
    {
        if (!immediate)
        {
            // Loaded priority runs after the pending layout pass, so the sizes read afterwards are
            // final.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                ApplyVideoSurfaceAspectLayout();
                RefreshVideoNoteOverlayPlacement(true);
            });
            return;
        }

        if (_videoNoteOverlayWindow == null)
            return;

        var source = PresentationSource.FromVisual(VideoSurfaceBorder);
        // Hidden when it should not show, the window is minimized, the surface is hidden, LibVLC
        // is not the engine, or the surface has no render target.
        if (!_videoNoteOverlayWindowShown || WindowState == WindowState.Minimized || !VideoSurfaceBorder.IsVisible
            || CurrentVideoEngine != RecceVideoEngineKind.LibVlc || source?.CompositionTarget == null)
        {
            _videoNoteOverlayWindow.Hide();
            return;
        }

        // Shown and laid out before the position is worked out, because the window's ActualWidth
        // and ActualHeight are needed for centring.
        _videoNoteOverlayWindow.Show();
        _videoNoteOverlayWindow.UpdateLayout();
        // PointToScreen returns device pixels; the transform turns them into the units used for
        // the window's Left and Top.
        var topLeft = source.CompositionTarget.TransformFromDevice.Transform(VideoSurfaceBorder.PointToScreen(new Point(0, 0)));
        // Centred horizontally, with its bottom edge 16 units above the bottom of the video
        // surface.
        _videoNoteOverlayWindow.Left = topLeft.X + (VideoSurfaceBorder.ActualWidth - _videoNoteOverlayWindow.ActualWidth) / 2;
        _videoNoteOverlayWindow.Top = topLeft.Y + VideoSurfaceBorder.ActualHeight - _videoNoteOverlayWindow.ActualHeight - 16;
    }

    private void HideVideoNoteOverlayUi()
    {
        // Resetting the state service makes the next ShouldRedraw call draw even the same note
        // again.
        _videoOverlayStateService.Reset();
        _videoNoteOverlayWindowShown = false;
        _videoNoteOverlayWindow?.Hide();
        VideoNoteOverlayBorder.Visibility = Visibility.Collapsed;
        if (_videoWebViewReady)
            _videoWebViewCommandService.SetOverlay(string.Empty, false);
    }

    /// <summary>
    /// The surfaces take the largest 16:9 box of the video area (LibVLC crops to 16:9).
    /// </summary>
    private void ApplyVideoSurfaceAspectLayout()
    {
        // The 16:9 box fits the narrower side: an area of 1000×450 gives 800×450, and one of
        // 800×600 gives 800×450.
        var width = Math.Min(VideoSurfaceBorder.ActualWidth, VideoSurfaceBorder.ActualHeight * 16 / 9);
        // Before the first layout the size is 0, so the surfaces keep their sizes until a later
        // call.
        if (width <= 0)
            return;

        foreach (FrameworkElement surface in new FrameworkElement[] { VlcVideoView, VideoWebView, VideoPlayer })
        {
            surface.Width = width;
            surface.Height = width * 9 / 16;
        }
    }

    private void VideoTimestampSync_Click(object sender, RoutedEventArgs e)
    {
        var plan = _videoTimestampSyncService.BuildManualTimestampSyncPlan(_notes, _currentVideoPath);
        // The same plan supplies the message text, success or not, so the user always gets an
        // answer.
        if (plan.CanApply)
            ApplyTimestampSyncPlan(plan);

        MessageBox.Show(this, plan.CanApply ? RecceDialogTextService.VideoTimestampSyncApplied(plan, FormatSignedMs(plan.StartOffsetMs)) : plan.Message,
            "Sincronizar vídeo", MessageBoxButton.OK, plan.CanApply ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// After a video opens or a stage loads with a video open. Another video than the one the
    /// stage was synced with is planned afresh; a failure is only shown in the sync state line.
    /// </summary>
    private void ApplyAutoLoadTimestampSync()
    {
        if (_currentClassification == null || !_isVideoLoaded)
            return;

        var sync = _videoSyncMetadataService.Read(_currentClassification.Json);
        var syncedFileName = _videoSyncMetadataService.Parse(sync).VideoFileName;
        // Forced only when the stage records a file name and it differs ignoring case: "a.mp4"
        // against "A.MP4" is not forced, against "b.mp4" it is.
        var force = !string.IsNullOrWhiteSpace(syncedFileName)
                    && !string.Equals(syncedFileName, Path.GetFileName(_currentVideoPath), StringComparison.OrdinalIgnoreCase);
        var plan = _videoTimestampSyncService.BuildAutoLoadTimestampSyncPlan(_notes, _currentVideoPath, sync, _videoStartOffsetMs, force);
        if (plan.CanApply)
        {
            ApplyTimestampSyncPlan(plan);
        }
        else if (!plan.ShouldSkip)
        {
            RecceDiagnosticsService.LogInfo("Video / timestamp sync", plan.Message);
            VideoSyncStateText.Text = plan.Message;
        }
    }

    private void ApplyTimestampSyncPlan(RecceTimestampSyncPlan plan)
    {
        // The apply service works out the new sync values; they are copied into the fields below
        // before anything is committed.
        var applied = _videoTimestampSyncApplyService.Apply(plan);
        _videoStartOffsetMs = applied.StartOffsetMs;
        _videoCreatedAtIso = applied.VideoCreatedAt;
        _lastStageStartTimestampIso = applied.StageStartTimestamp;
        _videoSyncMode = applied.SyncMode;
        // A plan can reset the manual adjustment; otherwise the adjustment carries over onto the
        // new offset.
        if (applied.ResetManualAdjustment)
            _manualVideoAdjustmentMs = 0;

        // The video-to-stage mapping has changed, so the active note is cleared and picked again
        // from the new times.
        _activeNoteController.Reset();
        // The commit service is given the steps for marking notes dirty, storing the sync,
        // refreshing the cards and file state, updating the map, and refreshing the video UI.
        _videoTimestampSyncCommitService.Commit(
            applied,
            _session.MarkNotesDirty,
            () => WriteVideoSyncMetadataToCurrentClassification(),
            () =>
            {
                NotesCardList.Items.Refresh();
                UpdateFileState();
            },
            () => SendNotesToMap(),
            () =>
            {
                UpdateUiFromVideoTime(GetCurrentVideoMs(), true, false);
                UpdateVideoSyncState(GetSelectedNoteRow());
            });
    }

    /// <summary>
    /// Stage start at the current frame: the first sync sets the start offset; over an existing
    /// one it becomes the manual adjustment, which an automatic timestamp pass keeps.
    /// </summary>
    private void VideoSetStartHere_Click(object sender, RoutedEventArgs e)
    {
        if (!_isVideoLoaded)
            return;

        var videoMs = GetCurrentVideoMs();
        // With an offset of 10000 and the current time 12500, the adjustment becomes 2500 and the
        // offset stays; with no offset, the adjustment is 0 and the offset becomes 12500.
        _manualVideoAdjustmentMs = _videoStartOffsetMs.HasValue ? videoMs - _videoStartOffsetMs.Value : 0;
        _videoStartOffsetMs ??= videoMs;
        CommitManualVideoSync();
    }

    private void VideoSyncAdjust_Click(object sender, RoutedEventArgs e)
    {
        // The step comes from the button's Tag as a whole number of milliseconds, sign included; a
        // missing or non-numeric tag does nothing.
        if (!_isVideoLoaded || !_videoStartOffsetMs.HasValue
            || !long.TryParse((sender as FrameworkElement)?.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stepMs))
            return;

        _manualVideoAdjustmentMs += stepMs;
        CommitManualVideoSync();
    }

    private void CommitManualVideoSync()
    {
        // Every manual change sets the mode to "manual" before storing it, marks the project dirty
        // and redraws from the new mapping.
        _videoSyncMode = "manual";
        _activeNoteController.Reset();
        _session.MarkProjectDirty();
        WriteVideoSyncMetadataToCurrentClassification("manual");
        UpdateUiFromVideoTime(GetCurrentVideoMs(), true, false);
        UpdateVideoSyncState(GetSelectedNoteRow());
    }

    private void LoadVideoSyncMetadataForCurrentClassification()
    {
        _activeNoteController.Reset();
        _pendingUserNoteSelectionIntent = null;
        // With no stage open, an empty JSON object is parsed, so the fields get whatever defaults
        // the parse gives.
        var metadata = _videoSyncMetadataService.Parse(_currentClassification == null
            ? new JsonObject()
            : _videoSyncMetadataService.Read(_currentClassification.Json));
        _videoStartOffsetMs = metadata.StartOffsetMs;
        _manualVideoAdjustmentMs = metadata.ManualAdjustmentMs;
        _videoSyncMode = metadata.Mode;
        _videoCreatedAtIso = metadata.VideoCreatedAt ?? string.Empty;
        _lastStageStartTimestampIso = metadata.StageStartTimestamp;
        // Runs after the stored values are in place, because the automatic pass uses the stored
        // offset and may replace it.
        ApplyAutoLoadTimestampSync();
    }

    /// <summary>
    /// Stores the current sync with the stage; nothing is written for a stage never synced. A
    /// start moved on the map (forceTimestamp) counts as a timestamp sync, so the next automatic
    /// pass keeps it.
    /// </summary>
    private void WriteVideoSyncMetadataToCurrentClassification(string? reason = null, bool forceTimestamp = false)
    {
        // A stage never synced has no offset and no mode, so nothing is written for it.
        if (_currentClassification == null || (!_videoStartOffsetMs.HasValue && string.IsNullOrWhiteSpace(_videoSyncMode)))
            return;

        // Modes that already begin with "timestamp" are kept as they are.
        if (forceTimestamp && !_videoSyncMode.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase))
            _videoSyncMode = "timestamp";

        var stored = _videoSyncMetadataService.Parse(_videoSyncMetadataService.Read(_currentClassification.Json));
        _videoSyncMetadataService.Write(_currentClassification.Json, new VideoSyncMetadata(
            _videoSyncMode,
            _videoStartOffsetMs,
            _manualVideoAdjustmentMs,
            string.IsNullOrWhiteSpace(_currentVideoPath) ? stored.VideoFileName : Path.GetFileName(_currentVideoPath),
            _videoCreatedAtIso,
            _lastStageStartTimestampIso));
        if (reason != null)
            RecceDiagnosticsService.LogInfo("Video / sync metadata", reason);
    }
}
