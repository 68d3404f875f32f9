/*
 * Applies layout flags to WPF grid columns, rows and borders. Hiding collapses an element and
 * sizes its column or row to zero, and showing restores the size the caller passes in.
 * ApplyNormalLayout reads a RecceLayoutModeState and hands its flags first to the left-panel
 * method, then to the map and video method. Every control argument is null-checked, so any of them
 * may be left out.
 */
using System.Windows;
using System.Windows.Controls;

namespace RecceNotesPcViewerEditor;

public sealed class RecceLayoutStateController
{
    /// <summary>
    /// The gap column gets toggleWidth whether hidden is true or false, so only the panel column
    /// collapses to zero.
    /// </summary>
    public void ApplyLeftPanelVisibility(
        bool hidden,
        ScrollViewer leftPanelScroll,
        ColumnDefinition leftPanelColumn,
        ColumnDefinition leftGapColumn,
        GridLength visibleWidth,
        GridLength toggleWidth)
    {
        if (leftPanelScroll is not null)
        {
            leftPanelScroll.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        }

        if (leftPanelColumn is not null)
        {
            leftPanelColumn.Width = hidden ? new GridLength(0) : visibleWidth;
        }

        // Keep one fixed strip for the visible control wherever the mode allows it.
        if (leftGapColumn is not null)
        {
            leftGapColumn.Width = toggleWidth;
        }
    }

    /// <summary>
    /// Returns false when video fullscreen mode is on; the map and video rows are then left
    /// untouched, but the left panel is still applied.
    /// </summary>
    public bool ApplyNormalLayout(
        RecceLayoutModeState state,
        ScrollViewer leftPanelScroll,
        ColumnDefinition leftPanelColumn,
        ColumnDefinition leftGapColumn,
        GridLength leftPanelVisibleWidth,
        GridLength leftPanelToggleWidth,
        Border mapPanelBorder,
        RowDefinition mapPanelRow,
        Border videoPanelBorder,
        RowDefinition videoPanelRow,
        RowDefinition videoGapRow,
        GridLength mapVisibleHeight,
        GridLength videoVisibleHeight,
        GridLength mediaPanelGapHeight,
        double mapVisibleMinHeight,
        double videoVisibleMinHeight,
        Action? hideVideoOverlay)
    {
        ApplyLeftPanelVisibility(
            state.LeftPanelHidden,
            leftPanelScroll,
            leftPanelColumn,
            leftGapColumn,
            leftPanelVisibleWidth,
            leftPanelToggleWidth);

        return ApplyMapVideoVisibility(
            state.MapPanelHidden,
            state.VideoPanelHidden,
            state.VideoFullscreenMode,
            mapPanelBorder,
            mapPanelRow,
            videoPanelBorder,
            videoPanelRow,
            videoGapRow,
            mapVisibleHeight,
            videoVisibleHeight,
            mediaPanelGapHeight,
            mapVisibleMinHeight,
            videoVisibleMinHeight,
            hideVideoOverlay);
    }

    public bool ApplyMapVideoVisibility(
        bool mapHidden,
        bool videoHidden,
        bool videoFullscreenMode,
        Border mapPanelBorder,
        RowDefinition mapPanelRow,
        Border videoPanelBorder,
        RowDefinition videoPanelRow,
        RowDefinition videoGapRow,
        GridLength mapVisibleHeight,
        GridLength videoVisibleHeight,
        GridLength mediaPanelGapHeight,
        double mapVisibleMinHeight,
        double videoVisibleMinHeight,
        Action? hideVideoOverlay)
    {
        // In fullscreen mode nothing is changed and hideVideoOverlay is not invoked; the false
        // result tells the caller no layout was applied.
        if (videoFullscreenMode)
        {
            return false;
        }

        if (mapPanelBorder is not null)
            mapPanelBorder.Visibility = mapHidden ? Visibility.Collapsed : Visibility.Visible;

        if (mapPanelRow is not null)
        {
            if (mapHidden)
            {
                mapPanelRow.MinHeight = 0;
                mapPanelRow.Height = new GridLength(0);
            }
            else
            {
                // When the other panel is hidden, the visible one takes all remaining space: map
                // visible and video hidden gives the map row MinHeight 0 and Height 1*, while both
                // visible gives mapVisibleMinHeight and mapVisibleHeight.
                mapPanelRow.MinHeight = videoHidden ? 0 : mapVisibleMinHeight;
                mapPanelRow.Height = videoHidden
                    ? new GridLength(1, GridUnitType.Star)
                    : mapVisibleHeight;
            }
        }

        if (videoPanelBorder is not null)
            videoPanelBorder.Visibility = videoHidden ? Visibility.Collapsed : Visibility.Visible;

        if (videoPanelRow is not null)
        {
            if (videoHidden)
            {
                // The overlay callback runs only when the video row exists and video is hidden,
                // before the row is collapsed.
                hideVideoOverlay?.Invoke();
                videoPanelRow.MinHeight = 0;
                videoPanelRow.Height = new GridLength(0);
            }
            else
            {
                videoPanelRow.MinHeight = mapHidden ? 0 : videoVisibleMinHeight;
                videoPanelRow.Height = mapHidden
                    ? new GridLength(1, GridUnitType.Star)
                    : videoVisibleHeight;
            }
        }

        // The gap separates map and video, so it is only kept when both are shown; if either is
        // hidden the gap row shrinks to zero.
        if (videoGapRow is not null)
            videoGapRow.Height = (mapHidden || videoHidden) ? new GridLength(0) : mediaPanelGapHeight;

        return true;
    }
}
