/*
 * Holds the hidden flags for the left, map and video panels plus video fullscreen mode; each
 * toggle flips one flag and returns its new value.
 */
namespace RecceNotesPcViewerEditor;

public sealed class RecceLayoutModeState
{
    public bool LeftPanelHidden { get; private set; }
    public bool MapPanelHidden { get; private set; }
    public bool VideoPanelHidden { get; private set; }
    public bool VideoFullscreenMode { get; private set; }

    public bool CanToggleNormalPanels => !VideoFullscreenMode;

    /// <summary>
    /// The left panel flips even in fullscreen mode, whereas the map and video toggles keep their
    /// flag unchanged then.
    /// </summary>
    public bool ToggleLeftPanel()
    {
        LeftPanelHidden = !LeftPanelHidden;
        return LeftPanelHidden;
    }

    public bool ToggleMapPanel()
    {
        if (!CanToggleNormalPanels) return MapPanelHidden;
        MapPanelHidden = !MapPanelHidden;
        return MapPanelHidden;
    }

    public bool ToggleVideoPanel()
    {
        if (!CanToggleNormalPanels) return VideoPanelHidden;
        VideoPanelHidden = !VideoPanelHidden;
        return VideoPanelHidden;
    }

    public void SetVideoFullscreenMode(bool enabled)
    {
        VideoFullscreenMode = enabled;
    }
}
