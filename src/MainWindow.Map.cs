using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The map (MapWebView showing Assets/RecceMap.html), the panel layout, the video fullscreen and
/// the window frame.
/// </summary>
public partial class MainWindow : Window
{
    private const double MapPanelVisibleMinHeight = 120;
    private const double VideoPanelVisibleMinHeight = 160;
    private const int WmGetMinMaxInfo = 0x0024;
    private const uint MonitorDefaultToNearest = 2;

    private MapPinDragUndoSnapshot? _lastMapPinDragUndo;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref NativeMonitorInfo info);

    private async void MapWebView_Loaded(object sender, RoutedEventArgs e)
    {
        if (MapWebView.CoreWebView2 != null)
            return;

        try
        {
            await MapWebView.EnsureCoreWebView2Async();
            MapWebView.CoreWebView2!.WebMessageReceived += MapWebView_WebMessageReceived;
            MapWebView.Source = new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "RecceMap.html"));
        }
        catch (Exception ex)
        {
            // Without the WebView2 Runtime the map stays empty; the rest of the window works.
            RecceDiagnosticsService.LogException("Map / WebView2", ex);
        }
    }

    private void MapWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        RecceMapReply? reply = _mapController.ReadReply(e.WebMessageAsJson, _notes);
        if (reply?.Type == "ready")
        {
            SendNotesToMap(fitView: true);
        }
        else if (reply?.Type == "select")
        {
            SelectNoteFromMapMessage(reply.Row!);
        }
        else if (reply?.Type == "move")
        {
            ApplyMapDraggedNotePosition(reply.Row!, reply.Latitude, reply.Longitude);
        }
    }

    private void PostMapMessage(string json)
    {
        if (_mapController.IsReady)
            MapWebView?.CoreWebView2?.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Sends the notes, then the video marker again, since its place on the route follows the
    /// notes (and a new project's notes come without a video).
    /// </summary>
    private void SendNotesToMap(bool fitView = false)
    {
        PostMapMessage(_mapController.BuildNotesMessage(_notes, fitView, _editNotesEnabled, _routeMode, GetSelectedNoteRow()?.RowKey));
        UpdateLiveVideoPositionOnMap();
    }

    private void SelectNoteOnMap(int rowKey, bool centerMap = false) =>
        PostMapMessage(_mapController.BuildSelectMessage(rowKey, centerMap));

    /// <summary>
    /// Places the video marker on the route at the stage time of the current video frame; without
    /// a loaded and synchronised video, or outside the route's times, the marker is hidden. A
    /// caller that has already worked out the frame's stage time passes it.
    /// </summary>
    private void UpdateLiveVideoPositionOnMap(long? stageMs = null)
    {
        List<RecceTimedGpsPoint> route = _notes
            .Where(note => !note.IsDeleted && note.HasGps)
            .OrderBy(note => note.Order)
            .Select(note => new RecceTimedGpsPoint(note.LatitudeValue!.Value, note.LongitudeValue!.Value, note.StageElapsedMs))
            .ToList();
        double latitude = 0, longitude = 0;
        bool visible = _isVideoLoaded
            && _videoStartOffsetMs.HasValue
            && _videoMapPositionService.TryGetPosition(
                route,
                stageMs ?? _videoMapNoteSyncService.BuildSyncPlan(
                    GetCurrentVideoMs(),
                    GetActiveVideoEngine() == RecceVideoEngineKind.WpfFallback,
                    _isVideoPlaying,
                    _videoTimeline.IsActive,
                    () => VideoMsToStageMs(_videoTimeline.CurrentVideoMs),
                    VideoMsToStageMs).StageMs,
                out latitude,
                out longitude);
        PostMapMessage(_mapController.BuildVideoPositionMessage(visible, latitude, longitude));
    }

    /// <summary>
    /// Undoes the last pin drag: the note's GPS, both partial distances and the timeline go back to
    /// the snapshot, then the distance links of the other moved notes are rebuilt.
    /// </summary>
    private void UndoMapPinDrag_Click(object sender, RoutedEventArgs e)
    {
        MapPinDragUndoSnapshot? undo = _lastMapPinDragUndo;
        if (undo == null || !_editNotesEnabled || !_notes.Contains(undo.Row))
            return;

        NoteRow row = undo.Row;
        JsonObject? gps = undo.GpsSnapshot as JsonObject;
        if (JsonNodeValueService.GetDouble(gps, "latitude") is { } latitude && JsonNodeValueService.GetDouble(gps, "longitude") is { } longitude)
            row.SetGpsPosition(latitude, longitude);
        row.Json["gps"] = undo.GpsSnapshot?.DeepClone();
        row.SetPartialDistanceInternal(undo.RowPartialDistance);
        if (undo.NextRow != null && undo.NextPartialDistance.HasValue && _notes.Contains(undo.NextRow))
            undo.NextRow.SetPartialDistanceInternal(undo.NextPartialDistance.Value);
        RestoreStructuralTimelineSnapshot(row, undo);
        _lastMapPinDragUndo = null;
        int distanceRowsChanged = RebuildMapDragDistanceState();
        RecceDiagnosticsService.LogNoteOperation("map-drag-undo", row, "distances=" + distanceRowsChanged);

        _session.MarkNotesDirty();
        NotesCardList.Items.Refresh();
        ApplyExternalNoteSelection(row, true);
        SendNotesToMap();
        SelectNoteOnMap(row.RowKey);
        SeekVideoForNote(row, false, "map-drag-undo");
        UpdateLiveVideoPositionOnMap();
        UpdateVideoNoteOverlay(row, true);
        UpdateFileState();
    }

    private static bool TryGetGps(NoteRow row, out double latitude, out double longitude)
    {
        latitude = row.LatitudeValue ?? 0;
        longitude = row.LongitudeValue ?? 0;
        return row.HasGps;
    }

    /// <summary>Great-circle distance in metres on a sphere of the Earth's mean radius.</summary>
    private static double HaversineMeters(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
    {
        const double earthRadiusMeters = 6371000;
        double toRadians = Math.PI / 180;
        double deltaLatitude = (toLatitude - fromLatitude) * toRadians;
        double deltaLongitude = (toLongitude - fromLongitude) * toRadians;
        double a = Math.Pow(Math.Sin(deltaLatitude / 2), 2)
            + Math.Cos(fromLatitude * toRadians) * Math.Cos(toLatitude * toRadians) * Math.Pow(Math.Sin(deltaLongitude / 2), 2);
        return 2 * earthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private void ToggleLeftPanelButton_Click(object sender, RoutedEventArgs e)
    {
        _layoutMode.ToggleLeftPanel();
        ApplyNormalLayout();
    }

    private void ToggleMapPanelButton_Click(object sender, RoutedEventArgs e)
    {
        _layoutMode.ToggleMapPanel();
        ApplyNormalLayout();
    }

    private void ToggleVideoPanelButton_Click(object sender, RoutedEventArgs e)
    {
        _layoutMode.ToggleVideoPanel();
        ApplyNormalLayout();
    }

    private void ApplyNormalLayout()
    {
        _layoutStateController.ApplyNormalLayout(
            _layoutMode,
            LeftPanelScroll,
            LeftPanelColumn,
            LeftGapColumn,
            _leftPanelVisibleWidth,
            _leftPanelToggleWidth,
            MapPanelBorder,
            MapPanelRow,
            VideoPanelBorder,
            VideoPanelRow,
            VideoGapRow,
            _mapPanelVisibleHeight,
            _videoPanelVisibleHeight,
            _mediaPanelGapHeight,
            MapPanelVisibleMinHeight,
            VideoPanelVisibleMinHeight,
            HideVideoNoteOverlayUi);
        UpdateVisibilityToggleButtons();
        RefreshAfterLayoutChange();
    }

    private void UpdateVisibilityToggleButtons()
    {
        ToggleLeftPanelButton.ToolTip = _layoutMode.LeftPanelHidden ? "Mostrar o painel" : "Ocultar o painel";
        ToggleMapPanelButton.Content = "\uE707";
        ToggleMapPanelButton.ToolTip = _layoutMode.MapPanelHidden ? "Mostrar o mapa" : "Ocultar o mapa";
        ToggleMapPanelButton.Opacity = _layoutMode.MapPanelHidden ? 0.5 : 1;
        ToggleVideoPanelButton.Content = "\uE714";
        ToggleVideoPanelButton.ToolTip = _layoutMode.VideoPanelHidden ? "Mostrar o vídeo" : "Ocultar o vídeo";
        ToggleVideoPanelButton.Opacity = _layoutMode.VideoPanelHidden ? 0.5 : 1;
    }

    private void VideoFullscreenButton_Click(object sender, RoutedEventArgs e) =>
        SetVideoFullscreenMode(!_layoutMode.VideoFullscreenMode);

    /// <summary>Esc or F11 leaves the video fullscreen, as the fullscreen button's tooltip says.</summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_layoutMode.VideoFullscreenMode && e.Key is Key.Escape or Key.F11)
        {
            SetVideoFullscreenMode(false);
            e.Handled = true;
        }
    }

    private void SetVideoFullscreenMode(bool enabled)
    {
        bool fullscreen = _videoFullscreenLayoutController.Apply(
            enabled,
            _layoutMode.VideoFullscreenMode,
            this,
            TopHeaderBorder,
            LeftPanelScroll,
            ToggleLeftPanelButton,
            MapPanelBorder,
            ToggleVideoPanelButton,
            NotesDockPanel,
            MainHorizontalSplitter,
            MainContentRow,
            MainSplitterRow,
            NotesContentRow,
            LeftPanelColumn,
            LeftGapColumn,
            MapPanelColumn,
            VideoGapColumn,
            VideoPanelColumn,
            NotesPanelColumn,
            MapVideoGrid,
            MapPanelRow,
            VideoGapRow,
            VideoPanelRow,
            MainLayoutGrid,
            VideoPanelBorder,
            VideoSurfaceBorder,
            VideoFullscreenButton,
            SetActiveCard);
        _layoutMode.SetVideoFullscreenMode(fullscreen);
        if (fullscreen)
        {
            UpdateVisibilityToggleButtons();
            RefreshAfterLayoutChange();
        }
        else
        {
            // Entering forced the video panel visible; the panels go back to the user's choice.
            ApplyNormalLayout();
        }
    }

    private void SetActiveCard(string card) => _activeCard = card;

    private void MainWindow_SourceInitialized(object? sender, EventArgs e) =>
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessageHook);

    /// <summary>
    /// A borderless window (the video fullscreen) would cover the taskbar when maximized, so its
    /// maximized bounds are kept to the work area of the monitor it is on.
    /// </summary>
    private IntPtr WindowMessageHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        var monitorInfo = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (message != WmGetMinMaxInfo
            || WindowStyle != WindowStyle.None
            || !GetMonitorInfo(MonitorFromWindow(hwnd, MonitorDefaultToNearest), ref monitorInfo))
            return IntPtr.Zero;

        NativeMinMaxInfo minMaxInfo = Marshal.PtrToStructure<NativeMinMaxInfo>(lParam);
        NativeRect workArea = monitorInfo.WorkArea;
        minMaxInfo.MaxPosition = new NativePoint { X = workArea.Left - monitorInfo.Monitor.Left, Y = workArea.Top - monitorInfo.Monitor.Top };
        minMaxInfo.MaxSize = new NativePoint { X = workArea.Right - workArea.Left, Y = workArea.Bottom - workArea.Top };
        Marshal.StructureToPtr(minMaxInfo, lParam, false);
        return IntPtr.Zero;
    }

    /// <summary>
    /// The window keeps the system frame, which draws its own normal and maximized state; the
    /// borderless video fullscreen is kept to the work area by WindowMessageHook. No element of
    /// the window follows the state.
    /// </summary>
    private void UpdateWindowChromeState()
    {
    }
}
