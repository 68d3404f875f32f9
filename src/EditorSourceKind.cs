namespace RecceNotesPcViewerEditor;

/// <summary>Where the open project came from, which decides how Guardar writes it.</summary>
public enum EditorSourceKind
{
    None,
    LegacyJson,
    ReccePack
}
