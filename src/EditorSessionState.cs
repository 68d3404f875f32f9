/*
 * Tracks the open project's path, whether it came from a ReccePack or a legacy JSON source, its
 * normalized manual open code, and two dirty flags, where note edits also mark the project dirty.
 */
namespace RecceNotesPcViewerEditor;

public sealed class EditorSessionState
{
    public string? CurrentPath { get; set; }
    public EditorSourceKind SourceKind { get; private set; } = EditorSourceKind.None;

    public bool CurrentSourceIsReccePack
    {
        get => SourceKind == EditorSourceKind.ReccePack;
        // Setting false does not give a fixed kind: it becomes LegacyJson when a path is set and
        // None otherwise, so set CurrentPath before this flag.
        set => SourceKind = value
            ? EditorSourceKind.ReccePack
            : (string.IsNullOrWhiteSpace(CurrentPath) ? EditorSourceKind.None : EditorSourceKind.LegacyJson);
    }

    public bool ProjectDirty { get; set; }
    public bool NotesDirty { get; set; }
    public string? CurrentManualOpenCode { get; private set; }

    /// <summary>
    /// Loading resets both dirty flags; the manual open code is kept only for ReccePack sources and
    /// is cleared otherwise.
    /// </summary>
    public void SetLoadedProject(string? path, bool isReccePack, string? manualOpenCode = null)
    {
        CurrentPath = path;
        SourceKind = isReccePack
            ? EditorSourceKind.ReccePack
            : (string.IsNullOrWhiteSpace(path) ? EditorSourceKind.None : EditorSourceKind.LegacyJson);
        CurrentManualOpenCode = isReccePack ? ManualOpenCodeService.NormalizeDigits(manualOpenCode) : null;
        ProjectDirty = false;
        NotesDirty = false;
    }

    public void MarkProjectDirty()
    {
        ProjectDirty = true;
    }

    public void MarkNotesDirty()
    {
        NotesDirty = true;
        ProjectDirty = true;
    }

    public void ClearNotesDirty()
    {
        NotesDirty = false;
    }

    public void ClearDirty()
    {
        ProjectDirty = false;
        NotesDirty = false;
    }
}
