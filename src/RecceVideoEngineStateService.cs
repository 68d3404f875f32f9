/*
 * Maps the engine flags to one RecceVideoEngineKind and derives per-engine behaviour and
 * status-text suffixes from it. Only the WPF fallback adds text to the file and sync status.
 */
namespace RecceNotesPcViewerEditor;

/// <summary>
/// Small, platform-neutral rules for selecting and describing the active video engine.
/// </summary>
internal static class RecceVideoEngineStateService
{
    /// <summary>
    /// The LibVLC flag outranks the WPF fallback flag, and the WebView is chosen only when ready.
    /// For example, both flags true give LibVlc, and all three false give None.
    /// </summary>
    internal static RecceVideoEngineKind Determine(bool useVlcVideoEngine, bool useWpfVideoFallback, bool videoWebViewReady)
    {
        if (useVlcVideoEngine)
        {
            return RecceVideoEngineKind.LibVlc;
        }

        if (useWpfVideoFallback)
        {
            return RecceVideoEngineKind.WpfFallback;
        }

        return videoWebViewReady
            ? RecceVideoEngineKind.Html5WebView
            : RecceVideoEngineKind.None;
    }

    /// <summary>
    /// Each predicate is true for exactly one engine, so None uses no WebView commands, no owned
    /// overlay window and no fallback clock.
    /// </summary>
    internal static bool UsesWebViewCommands(RecceVideoEngineKind engine) =>
        engine == RecceVideoEngineKind.Html5WebView;

    internal static bool UsesOwnedOverlayWindow(RecceVideoEngineKind engine) =>
        engine == RecceVideoEngineKind.LibVlc;

    internal static bool UsesFallbackClock(RecceVideoEngineKind engine) =>
        engine == RecceVideoEngineKind.WpfFallback;

    internal static string FileStateSuffix(RecceVideoEngineKind engine)
    {
        return engine switch
        {
            RecceVideoEngineKind.LibVlc => string.Empty,
            RecceVideoEngineKind.WpfFallback => " · modo alternativo",
            RecceVideoEngineKind.Html5WebView => string.Empty,
            _ => string.Empty
        };
    }

    internal static string SyncStateEngineText(RecceVideoEngineKind engine)
    {
        return engine switch
        {
            RecceVideoEngineKind.LibVlc => string.Empty,
            RecceVideoEngineKind.WpfFallback => ". Modo de vídeo alternativo",
            RecceVideoEngineKind.Html5WebView => string.Empty,
            _ => string.Empty
        };
    }
}
