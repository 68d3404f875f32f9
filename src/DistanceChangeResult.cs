namespace RecceNotesPcViewerEditor;

internal sealed record DistanceChangeResult(decimal TargetPartialDistance, decimal Delta, decimal? NextPartialDistance);
