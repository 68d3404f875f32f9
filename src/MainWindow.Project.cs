using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Which playback engine is active; None means no engine is in use.
/// </summary>
internal enum RecceVideoEngineKind
{
    None,
    LibVlc,
    Html5WebView,
    WpfFallback
}
