/*
 * Holds read-only values about the loaded file, profile, notes, runtime, video and layout for a
 * diagnostics view; they are set only through object initializers. Text properties left unset keep
 * the dash placeholder "—", counts default to 0 and flags to false.
 */
namespace RecceNotesPcViewerEditor;

internal sealed class RecceDiagnosticsSnapshot
{
    public string Source { get; init; } = "—";
    public string FileName { get; init; } = "—";
    public string ProfileName { get; init; } = "—";
    public string RallyName { get; init; } = "—";
    public string StageName { get; init; } = "—";
    public int NoteCount { get; init; }
    public int ProfileSymbolCount { get; init; }
    public int ProfileQuickButtonCount { get; init; }
    public bool HasUnsavedChanges { get; init; }
    public bool IsReccePackSource { get; init; }
    public string RuntimeVersion { get; init; } = "—";
    public string FrameworkDescription { get; init; } = "—";
    public string OsDescription { get; init; } = "—";
    public string ProcessArchitecture { get; init; } = "—";
    public string NoteStateSummary { get; init; } = "—";
    public string SelectedNoteSummary { get; init; } = "—";
    public string VideoSummary { get; init; } = "—";
    public string LayoutSummary { get; init; } = "—";
}
