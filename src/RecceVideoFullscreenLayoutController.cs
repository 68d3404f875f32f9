/*
 * Switches a window into a video-only layout and back. Entering hides the header, side panels,
 * notes and splitter, collapses their grid rows and columns to zero, lets the video row fill the
 * map/video grid, and sizes the borderless window to the desktop work area. Before that, Apply
 * records every layout value it will change in a private Snapshot; leaving writes that snapshot
 * back onto the controls and then discards it. The snapshot is the controller's only state, so the
 * enter and leave calls must receive the same element references, and the caller must keep the
 * returned mode and pass it back as currentMode. Any element other than the window may be null,
 * and it is then skipped on both entering and leaving.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RecceNotesPcViewerEditor
{
    public sealed class RecceVideoFullscreenLayoutController
    {
        /// <summary>
        /// Holds the values that were in place before fullscreen. The properties are private init,
        /// so only Capture's object initializer can set them and only Restore reads them, which
        /// means a snapshot cannot change once it has been taken.
        /// </summary>
        private sealed class Snapshot
        {
            /// <summary>
            /// The window state is captured on its own because Restore must apply it last, after
            /// the bounds, and not together with the style and resize mode.
            /// </summary>
            private WindowState PreviousWindowState { get; init; }
            private WindowStyle PreviousWindowStyle { get; init; }
            private ResizeMode PreviousResizeMode { get; init; }
            /// <summary>
            /// Window bounds as read at capture time. Restore writes them back while the window is
            /// Normal, so they land on the normal-state rectangle.
            /// </summary>
            private double Left { get; init; }
            private double Top { get; init; }
            private double Width { get; init; }
            private double Height { get; init; }
            /// <summary>
            /// One visibility per control that the collapse hides, so a panel that was already
            /// collapsed before entering stays collapsed after leaving.
            /// </summary>
            private Visibility HeaderVisibility { get; init; }
            private Visibility LeftPanelVisibility { get; init; }
            private Visibility LeftToggleVisibility { get; init; }
            private Visibility MapPanelVisibility { get; init; }
            private Visibility VideoToggleVisibility { get; init; }
            private Visibility NotesDockVisibility { get; init; }
            private Visibility MainHorizontalSplitterVisibility { get; init; }
            private Visibility VideoPanelVisibility { get; init; }
            /// <summary>
            /// Row heights are stored together with their MinHeight because the collapse zeroes
            /// both, and restoring only Height would leave the old minimums lost.
            /// </summary>
            private GridLength MainContentRowHeight { get; init; }
            private GridLength MainSplitterRowHeight { get; init; }
            private GridLength NotesContentRowHeight { get; init; }
            private double MainContentRowMinHeight { get; init; }
            private double MainSplitterRowMinHeight { get; init; }
            private double NotesContentRowMinHeight { get; init; }
            private GridLength LeftPanelColumnWidth { get; init; }
            private GridLength LeftGapColumnWidth { get; init; }
            private GridLength MapPanelColumnWidth { get; init; }
            private GridLength VideoGapColumnWidth { get; init; }
            private GridLength VideoPanelColumnWidth { get; init; }
            private GridLength NotesPanelColumnWidth { get; init; }
            /// <summary>
            /// MinWidth and MaxWidth must both be kept. The collapse sets MaxWidth to 0, which
            /// would otherwise clamp the notes column to zero width whatever Width is restored.
            /// </summary>
            private double NotesPanelColumnMinWidth { get; init; }
            private double NotesPanelColumnMaxWidth { get; init; }
            /// <summary>
            /// Column and span are attached Grid properties on the map/video grid, so they are read
            /// through Grid.GetColumn and Grid.GetColumnSpan rather than as ordinary properties.
            /// </summary>
            private int MapVideoGridColumn { get; init; }
            private int MapVideoGridColumnSpan { get; init; }
            private GridLength MapPanelRowHeight { get; init; }
            private GridLength VideoGapRowHeight { get; init; }
            private GridLength VideoPanelRowHeight { get; init; }
            private double MapPanelRowMinHeight { get; init; }
            private double VideoPanelRowMinHeight { get; init; }
            /// <summary>
            /// Margin, padding and corner radii are zeroed by the collapse so the video reaches the
            /// window edges, and they are kept here so the framed look returns on leaving.
            /// </summary>
            private Thickness MainLayoutMargin { get; init; }
            private Thickness VideoPanelPadding { get; init; }
            private CornerRadius VideoPanelCornerRadius { get; init; }
            private CornerRadius VideoSurfaceCornerRadius { get; init; }

            /// <summary>
            /// Reads every value the collapse will overwrite. For a null element it stores a
            /// fallback such as Visible, 0, a 1* star, 1 for the span or an infinite MaxWidth.
            /// Restore skips null elements, so these fallbacks are only applied if a non-null
            /// element is later passed in that slot.
            /// </summary>
            public static Snapshot Capture(
                Window window,
                Border topHeaderBorder,
                ScrollViewer leftPanelScroll,
                Button toggleLeftPanelButton,
                Border mapPanelBorder,
                Button toggleVideoPanelButton,
                DockPanel notesDockPanel,
                GridSplitter mainHorizontalSplitter,
                RowDefinition mainContentRow,
                RowDefinition mainSplitterRow,
                RowDefinition notesContentRow,
                ColumnDefinition leftPanelColumn,
                ColumnDefinition leftGapColumn,
                ColumnDefinition mapPanelColumn,
                ColumnDefinition videoGapColumn,
                ColumnDefinition videoPanelColumn,
                ColumnDefinition notesPanelColumn,
                Grid mapVideoGrid,
                RowDefinition mapPanelRow,
                RowDefinition videoGapRow,
                RowDefinition videoPanelRow,
                Grid mainLayoutGrid,
                Border videoPanelBorder,
                Border videoSurfaceBorder)
            {
                return new Snapshot
                {
                    PreviousWindowState = window.WindowState,
                    PreviousWindowStyle = window.WindowStyle,
                    PreviousResizeMode = window.ResizeMode,
                    Left = window.Left,
                    Top = window.Top,
                    Width = window.Width,
                    Height = window.Height,

                    HeaderVisibility = topHeaderBorder?.Visibility ?? Visibility.Visible,
                    LeftPanelVisibility = leftPanelScroll?.Visibility ?? Visibility.Visible,
                    LeftToggleVisibility = toggleLeftPanelButton?.Visibility ?? Visibility.Visible,
                    MapPanelVisibility = mapPanelBorder?.Visibility ?? Visibility.Visible,
                    VideoToggleVisibility = toggleVideoPanelButton?.Visibility ?? Visibility.Visible,
                    NotesDockVisibility = notesDockPanel?.Visibility ?? Visibility.Visible,
                    MainHorizontalSplitterVisibility = mainHorizontalSplitter?.Visibility ?? Visibility.Visible,

                    MainContentRowHeight = mainContentRow?.Height ?? new GridLength(1, GridUnitType.Star),
                    MainSplitterRowHeight = mainSplitterRow?.Height ?? new GridLength(0),
                    NotesContentRowHeight = notesContentRow?.Height ?? new GridLength(0),
                    MainContentRowMinHeight = mainContentRow?.MinHeight ?? 0,
                    MainSplitterRowMinHeight = mainSplitterRow?.MinHeight ?? 0,
                    NotesContentRowMinHeight = notesContentRow?.MinHeight ?? 0,

                    LeftPanelColumnWidth = leftPanelColumn?.Width ?? new GridLength(0),
                    LeftGapColumnWidth = leftGapColumn?.Width ?? new GridLength(0),
                    MapPanelColumnWidth = mapPanelColumn?.Width ?? new GridLength(1, GridUnitType.Star),
                    VideoGapColumnWidth = videoGapColumn?.Width ?? new GridLength(0),
                    VideoPanelColumnWidth = videoPanelColumn?.Width ?? new GridLength(0),
                    NotesPanelColumnWidth = notesPanelColumn?.Width ?? new GridLength(0),
                    NotesPanelColumnMinWidth = notesPanelColumn?.MinWidth ?? 0,
                    NotesPanelColumnMaxWidth = notesPanelColumn?.MaxWidth ?? double.PositiveInfinity,

                    MapVideoGridColumn = mapVideoGrid == null ? 0 : Grid.GetColumn(mapVideoGrid),
                    MapVideoGridColumnSpan = mapVideoGrid == null ? 1 : Grid.GetColumnSpan(mapVideoGrid),

                    MapPanelRowHeight = mapPanelRow?.Height ?? new GridLength(0),
                    VideoGapRowHeight = videoGapRow?.Height ?? new GridLength(0),
                    VideoPanelRowHeight = videoPanelRow?.Height ?? new GridLength(1, GridUnitType.Star),
                    MapPanelRowMinHeight = mapPanelRow?.MinHeight ?? 0,
                    VideoPanelRowMinHeight = videoPanelRow?.MinHeight ?? 0,

                    MainLayoutMargin = mainLayoutGrid?.Margin ?? new Thickness(0),
                    VideoPanelVisibility = videoPanelBorder?.Visibility ?? Visibility.Visible,
                    VideoPanelPadding = videoPanelBorder?.Padding ?? new Thickness(0),
                    VideoPanelCornerRadius = videoPanelBorder?.CornerRadius ?? new CornerRadius(0),
                    VideoSurfaceCornerRadius = videoSurfaceBorder?.CornerRadius ?? new CornerRadius(0)
                };
            }

            /// <summary>
            /// Writes each captured value back to its element and skips null elements. It also
            /// resets the fullscreen button, whose content and tooltip are not part of the
            /// snapshot.
            /// </summary>
            public void Restore(
                Window window,
                Border topHeaderBorder,
                ScrollViewer leftPanelScroll,
                Button toggleLeftPanelButton,
                Border mapPanelBorder,
                Button toggleVideoPanelButton,
                DockPanel notesDockPanel,
                GridSplitter mainHorizontalSplitter,
                RowDefinition mainContentRow,
                RowDefinition mainSplitterRow,
                RowDefinition notesContentRow,
                ColumnDefinition leftPanelColumn,
                ColumnDefinition leftGapColumn,
                ColumnDefinition mapPanelColumn,
                ColumnDefinition videoGapColumn,
                ColumnDefinition videoPanelColumn,
                ColumnDefinition notesPanelColumn,
                Grid mapVideoGrid,
                RowDefinition mapPanelRow,
                RowDefinition videoGapRow,
                RowDefinition videoPanelRow,
                Grid mainLayoutGrid,
                Border videoPanelBorder,
                Border videoSurfaceBorder,
                Button videoFullscreenButton)
            {
                // Primeiro sair do estado maximizado, para o WPF nao voltar a ocupar o ecra todo.
                window.WindowState = WindowState.Normal;
                // Style and resize mode are restored while the window is still Normal, so the
                // chrome is back before the bounds are applied.
                window.WindowStyle = PreviousWindowStyle;
                window.ResizeMode = PreviousResizeMode;
                // Example: if the captured bounds were 100, 80, 1280 by 720, the borderless
                // work-area window moves back to exactly that rectangle.
                window.Left = Left;
                window.Top = Top;
                window.Width = Width;
                window.Height = Height;
                // The captured state is applied only after the bounds. A window that was maximized
                // therefore maximizes again, and it keeps the rectangle above as its normal
                // bounds.
                window.WindowState = PreviousWindowState;

                // This puts back the visibilities that the collapse forced to Collapsed.
                if (topHeaderBorder != null) topHeaderBorder.Visibility = HeaderVisibility;
                if (leftPanelScroll != null) leftPanelScroll.Visibility = LeftPanelVisibility;
                if (toggleLeftPanelButton != null) toggleLeftPanelButton.Visibility = LeftToggleVisibility;
                if (mapPanelBorder != null) mapPanelBorder.Visibility = MapPanelVisibility;
                if (toggleVideoPanelButton != null) toggleVideoPanelButton.Visibility = VideoToggleVisibility;
                if (notesDockPanel != null) notesDockPanel.Visibility = NotesDockVisibility;
                if (mainHorizontalSplitter != null) mainHorizontalSplitter.Visibility = MainHorizontalSplitterVisibility;

                // Each row gets its minimum back together with its height. Otherwise the zero
                // MinHeight from the collapse would remain in place.
                if (mainContentRow != null)
                {
                    mainContentRow.MinHeight = MainContentRowMinHeight;
                    mainContentRow.Height = MainContentRowHeight;
                }

                if (mainSplitterRow != null)
                {
                    mainSplitterRow.MinHeight = MainSplitterRowMinHeight;
                    mainSplitterRow.Height = MainSplitterRowHeight;
                }

                if (notesContentRow != null)
                {
                    notesContentRow.MinHeight = NotesContentRowMinHeight;
                    notesContentRow.Height = NotesContentRowHeight;
                }

                // Only the notes column has its min and max widths stored; these five columns get
                // back just their Width.
                if (leftPanelColumn != null) leftPanelColumn.Width = LeftPanelColumnWidth;
                if (leftGapColumn != null) leftGapColumn.Width = LeftGapColumnWidth;
                if (mapPanelColumn != null) mapPanelColumn.Width = MapPanelColumnWidth;
                if (videoGapColumn != null) videoGapColumn.Width = VideoGapColumnWidth;
                if (videoPanelColumn != null) videoPanelColumn.Width = VideoPanelColumnWidth;

                // MaxWidth has to leave 0 here. Otherwise the restored Width would still be
                // clamped to nothing at layout time.
                if (notesPanelColumn != null)
                {
                    notesPanelColumn.MinWidth = NotesPanelColumnMinWidth;
                    notesPanelColumn.MaxWidth = NotesPanelColumnMaxWidth;
                    notesPanelColumn.Width = NotesPanelColumnWidth;
                }

                // Returns the map/video grid to its original column and span, undoing the span of
                // 5 starting at column 0.
                if (mapVideoGrid != null)
                {
                    Grid.SetColumn(mapVideoGrid, MapVideoGridColumn);
                    Grid.SetColumnSpan(mapVideoGrid, MapVideoGridColumnSpan);
                }

                // This reverses the map/video grid's inner rows, so the map row gets back its
                // height and the video row gives up the full height.
                if (mapPanelRow != null)
                {
                    mapPanelRow.MinHeight = MapPanelRowMinHeight;
                    mapPanelRow.Height = MapPanelRowHeight;
                }

                if (videoGapRow != null) videoGapRow.Height = VideoGapRowHeight;

                if (videoPanelRow != null)
                {
                    videoPanelRow.MinHeight = VideoPanelRowMinHeight;
                    videoPanelRow.Height = VideoPanelRowHeight;
                }

                if (mainLayoutGrid != null) mainLayoutGrid.Margin = MainLayoutMargin;

                // Visibility is restored here as well, so a video panel that had been hidden by
                // its toggle before entering is hidden again.
                if (videoPanelBorder != null)
                {
                    videoPanelBorder.Visibility = VideoPanelVisibility;
                    videoPanelBorder.Padding = VideoPanelPadding;
                    videoPanelBorder.CornerRadius = VideoPanelCornerRadius;
                }

                if (videoSurfaceBorder != null)
                    videoSurfaceBorder.CornerRadius = VideoSurfaceCornerRadius;

                // The button is not in the snapshot. It is always set back to the enter-fullscreen
                // glyph and tooltip, whatever it showed before.
                if (videoFullscreenButton != null)
                {
                    videoFullscreenButton.Content = "\uE740";
                    videoFullscreenButton.ToolTip = "Mostrar apenas o vídeo. Prima Esc para sair.";
                }
            }
        }

        /// <summary>
        /// Not null only between a successful enter and the following leave. It is the only state
        /// kept between calls to Apply.
        /// </summary>
        private Snapshot? _snapshot;

        /// <summary>
        /// Returns the mode that is in effect afterwards: true after entering, false after leaving,
        /// or the unchanged currentMode when nothing was requested. The caller is expected to store
        /// this value and pass it back as currentMode.
        /// </summary>
        public bool Apply(
            bool enabled,
            bool currentMode,
            Window window,
            Border topHeaderBorder,
            ScrollViewer leftPanelScroll,
            Button toggleLeftPanelButton,
            Border mapPanelBorder,
            Button toggleVideoPanelButton,
            DockPanel notesDockPanel,
            GridSplitter mainHorizontalSplitter,
            RowDefinition mainContentRow,
            RowDefinition mainSplitterRow,
            RowDefinition notesContentRow,
            ColumnDefinition leftPanelColumn,
            ColumnDefinition leftGapColumn,
            ColumnDefinition mapPanelColumn,
            ColumnDefinition videoGapColumn,
            ColumnDefinition videoPanelColumn,
            ColumnDefinition notesPanelColumn,
            Grid mapVideoGrid,
            RowDefinition mapPanelRow,
            RowDefinition videoGapRow,
            RowDefinition videoPanelRow,
            Grid mainLayoutGrid,
            Border videoPanelBorder,
            Border videoSurfaceBorder,
            Button videoFullscreenButton,
            Action<string> setActiveCard)
        {
            // With no change requested, nothing is touched. Without this check, a second enable
            // would capture the already collapsed layout over the real snapshot, and leaving would
            // then restore the collapsed state.
            if (enabled == currentMode)
                return currentMode;

            if (enabled)
            {
                // The capture must come before the collapse so that it records the values as they
                // were before fullscreen.
                _snapshot = Snapshot.Capture(
                    window,
                    topHeaderBorder,
                    leftPanelScroll,
                    toggleLeftPanelButton,
                    mapPanelBorder,
                    toggleVideoPanelButton,
                    notesDockPanel,
                    mainHorizontalSplitter,
                    mainContentRow,
                    mainSplitterRow,
                    notesContentRow,
                    leftPanelColumn,
                    leftGapColumn,
                    mapPanelColumn,
                    videoGapColumn,
                    videoPanelColumn,
                    notesPanelColumn,
                    mapVideoGrid,
                    mapPanelRow,
                    videoGapRow,
                    videoPanelRow,
                    mainLayoutGrid,
                    videoPanelBorder,
                    videoSurfaceBorder);

                CollapseForVideoFullscreen(
                    window,
                    topHeaderBorder,
                    leftPanelScroll,
                    toggleLeftPanelButton,
                    mapPanelBorder,
                    toggleVideoPanelButton,
                    notesDockPanel,
                    mainHorizontalSplitter,
                    mainContentRow,
                    mainSplitterRow,
                    notesContentRow,
                    leftPanelColumn,
                    leftGapColumn,
                    mapPanelColumn,
                    videoGapColumn,
                    videoPanelColumn,
                    notesPanelColumn,
                    mapVideoGrid,
                    mapPanelRow,
                    videoGapRow,
                    videoPanelRow,
                    mainLayoutGrid,
                    videoPanelBorder,
                    videoSurfaceBorder,
                    videoFullscreenButton,
                    setActiveCard);

                return true;
            }

            // Leaving without a snapshot changes no layout but still reports false, so the
            // caller's mode becomes not fullscreen.
            if (_snapshot != null)
            {
                _snapshot.Restore(
                    window,
                    topHeaderBorder,
                    leftPanelScroll,
                    toggleLeftPanelButton,
                    mapPanelBorder,
                    toggleVideoPanelButton,
                    notesDockPanel,
                    mainHorizontalSplitter,
                    mainContentRow,
                    mainSplitterRow,
                    notesContentRow,
                    leftPanelColumn,
                    leftGapColumn,
                    mapPanelColumn,
                    videoGapColumn,
                    videoPanelColumn,
                    notesPanelColumn,
                    mapVideoGrid,
                    mapPanelRow,
                    videoGapRow,
                    videoPanelRow,
                    mainLayoutGrid,
                    videoPanelBorder,
                    videoSurfaceBorder,
                    videoFullscreenButton);

                // Clearing the snapshot means a repeated leave does nothing instead of replaying
                // outdated values.
                _snapshot = null;
            }

            return false;
        }

        /// <summary>
        /// Forces the video-only layout. Every element is optional except the window, and the
        /// active-card callback runs last, after the layout and window are changed.
        /// </summary>
        private static void CollapseForVideoFullscreen(
            Window window,
            Border topHeaderBorder,
            ScrollViewer leftPanelScroll,
            Button toggleLeftPanelButton,
            Border mapPanelBorder,
            Button toggleVideoPanelButton,
            DockPanel notesDockPanel,
            GridSplitter mainHorizontalSplitter,
            RowDefinition mainContentRow,
            RowDefinition mainSplitterRow,
            RowDefinition notesContentRow,
            ColumnDefinition leftPanelColumn,
            ColumnDefinition leftGapColumn,
            ColumnDefinition mapPanelColumn,
            ColumnDefinition videoGapColumn,
            ColumnDefinition videoPanelColumn,
            ColumnDefinition notesPanelColumn,
            Grid mapVideoGrid,
            RowDefinition mapPanelRow,
            RowDefinition videoGapRow,
            RowDefinition videoPanelRow,
            Grid mainLayoutGrid,
            Border videoPanelBorder,
            Border videoSurfaceBorder,
            Button videoFullscreenButton,
            Action<string> setActiveCard)
        {
            // Collapsed rather than Hidden, so these controls take up no space in the layout.
            if (topHeaderBorder != null) topHeaderBorder.Visibility = Visibility.Collapsed;
            if (leftPanelScroll != null) leftPanelScroll.Visibility = Visibility.Collapsed;
            if (toggleLeftPanelButton != null) toggleLeftPanelButton.Visibility = Visibility.Collapsed;
            if (mapPanelBorder != null) mapPanelBorder.Visibility = Visibility.Collapsed;
            if (toggleVideoPanelButton != null) toggleVideoPanelButton.Visibility = Visibility.Collapsed;
            if (notesDockPanel != null) notesDockPanel.Visibility = Visibility.Collapsed;
            if (mainHorizontalSplitter != null) mainHorizontalSplitter.Visibility = Visibility.Collapsed;

            // The main row keeps a 1* star height so it takes all the vertical space. The splitter
            // and notes rows drop to zero.
            if (mainContentRow != null)
            {
                mainContentRow.MinHeight = 0;
                mainContentRow.Height = new GridLength(1, GridUnitType.Star);
            }

            if (mainSplitterRow != null)
            {
                // MinHeight is cleared before Height is set to 0, because a nonzero minimum would
                // keep the row open even with a zero height.
                mainSplitterRow.MinHeight = 0;
                mainSplitterRow.Height = new GridLength(0);
            }

            if (notesContentRow != null)
            {
                notesContentRow.MinHeight = 0;
                notesContentRow.Height = new GridLength(0);
            }

            // Only the map panel column stays a 1* star, so it takes all the remaining width while
            // the gap, video and left columns shrink to zero.
            if (leftPanelColumn != null) leftPanelColumn.Width = new GridLength(0);
            if (leftGapColumn != null) leftGapColumn.Width = new GridLength(0);
            if (mapPanelColumn != null) mapPanelColumn.Width = new GridLength(1, GridUnitType.Star);
            if (videoGapColumn != null) videoGapColumn.Width = new GridLength(0);
            if (videoPanelColumn != null) videoPanelColumn.Width = new GridLength(0);

            if (notesPanelColumn != null)
            {
                // Setting MaxWidth to 0 as well as MinWidth and Width pins the notes column shut
                // however its star or pixel width would otherwise resolve.
                notesPanelColumn.MinWidth = 0;
                notesPanelColumn.MaxWidth = 0;
                notesPanelColumn.Width = new GridLength(0);
            }

            if (mapVideoGrid != null)
            {
                // Starting at column 0 with a span of 5 stretches the map/video grid across the
                // first five columns of its parent grid, so it no longer depends on the column it
                // had before.
                Grid.SetColumn(mapVideoGrid, 0);
                Grid.SetColumnSpan(mapVideoGrid, 5);
            }

            if (mapPanelRow != null)
            {
                // Inside the map/video grid the map row and the gap row go to zero, and the video
                // row becomes 1*, so the video fills the grid's whole height.
                mapPanelRow.MinHeight = 0;
                mapPanelRow.Height = new GridLength(0);
            }

            if (videoGapRow != null) videoGapRow.Height = new GridLength(0);

            if (videoPanelRow != null)
            {
                videoPanelRow.MinHeight = 0;
                videoPanelRow.Height = new GridLength(1, GridUnitType.Star);
            }

            // Zero margin, padding and corner radius let the video surface reach the window edges
            // with square corners.
            if (mainLayoutGrid != null) mainLayoutGrid.Margin = new Thickness(0);

            if (videoPanelBorder != null)
            {
                // Forced visible because the video panel may have been hidden by its toggle; the
                // snapshot puts its previous visibility back on leaving.
                videoPanelBorder.Visibility = Visibility.Visible;
                videoPanelBorder.Padding = new Thickness(0);
                videoPanelBorder.CornerRadius = new CornerRadius(0);
            }

            if (videoSurfaceBorder != null)
                videoSurfaceBorder.CornerRadius = new CornerRadius(0);

            if (videoFullscreenButton != null)
            {
                // The button shows the leave-fullscreen glyph and tooltip while in this mode;
                // Restore sets the other pair back.
                videoFullscreenButton.Content = "\uE73F";
                videoFullscreenButton.ToolTip = "Sair do ecrã inteiro. Também pode usar Esc ou F11.";
            }

            // SystemParameters.WorkArea is the primary display's area without the taskbar. The
            // window is sized to it as a borderless, non-resizable Normal window rather than being
            // maximized. Example: a work area of 0, 0, 1920 by 1040 gives a window of exactly 1920
            // by 1040 at 0, 0.
            var workArea = SystemParameters.WorkArea;
            // The state is set to Normal first, so the explicit bounds below take effect instead
            // of a maximized size.
            window.WindowState = WindowState.Normal;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            window.Left = workArea.Left;
            window.Top = workArea.Top;
            window.Width = workArea.Width;
            window.Height = workArea.Height;

            // The callback may be null. It is given the card name only after the layout and window
            // are already in fullscreen.
            setActiveCard?.Invoke("vídeo");
        }

    }
}
