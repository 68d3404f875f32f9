namespace RecceNotesPcViewerEditor;

/// <summary>
/// A note's GPS position with its time on the stage clock: one point of the route the map draws
/// and the video position follows.
/// </summary>
internal sealed record RecceTimedGpsPoint(double Latitude, double Longitude, long StageElapsedMs);
