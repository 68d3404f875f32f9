namespace RecceNotesPcViewerEditor;

/// <summary>
/// Held by the main window beside the other video services; no job calls a member of it yet.
/// </summary>
internal sealed class RecceVideoTimelineNavigationService
{
}
