namespace RecceNotesPcViewerEditor;

/// <summary>
/// The video time and the stage time that the map position and the active note follow.
/// </summary>
internal sealed record RecceVideoMapNoteSyncPlan(long VideoMs, double VideoSeconds, long StageMs);
