namespace RecceNotesPcViewerEditor;

public partial class MainWindow
{
    /// <summary>
    /// The notebook page while it replaces the main layout; null when it is closed.
    /// </summary>
    private RecceNotebookEditorPage? _notebookPage;
}
