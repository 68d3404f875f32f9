namespace RecceNotesPcViewerEditor;

internal enum RecceNoteEditResult
{
    Unchanged,
    Changed,
    Invalid,
    NoChange = Unchanged
}

internal sealed record RecceNoteEditCommitOptions(bool AffectsDistance, bool AffectsMapDisplay);
