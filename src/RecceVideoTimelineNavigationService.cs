namespace RecceNotesPcViewerEditor;

/// <summary>
/// Held by the main window beside the other video services; nothing calls a member of it.
/// </summary>
internal sealed class RecceVideoTimelineNavigationService
{
}
