using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Notebook writing presets; Classic is the only one defined.
/// </summary>
public enum RecceNotebookWritingPreset
{
    Classic
}

/// <summary>
/// Result of matching a notebook symbol, from exact or confirmed matches to conflicts, ambiguity or
/// absence.
/// </summary>
public enum RecceNotebookSymbolAuditState
{
    ExactMatch,
    IdentityConflict,
    EmbeddedOriginal,
    CandidateUnique,
    Ambiguous,
    Missing,
    ConfirmedMapping
}
