namespace RecceNotesPcViewerEditor;

internal static partial class RecceNotebookBulkElementEditingService
{
    /// <summary>
    /// The selected elements that bulk editing supports, each once, in selection order. Null
    /// selects nothing.
    /// </summary>
    internal static IReadOnlyList<RecceNotebookElement> Normalize(IEnumerable<RecceNotebookElement>? selected) =>
        (selected ?? []).Where(SupportedElements.Contains).Distinct().ToList();
}
