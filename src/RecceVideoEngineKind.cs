/*
 * Lists the video engines the window can play on, with None for none.
 */
namespace RecceNotesPcViewerEditor;

internal enum RecceVideoEngineKind
{
    None,
    LibVlc,
    Html5WebView,
    WpfFallback
}
