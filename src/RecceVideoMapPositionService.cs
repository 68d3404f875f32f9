namespace RecceNotesPcViewerEditor;

/// <summary>
/// Places the video's stage time on the notes' route for the map's live position marker.
/// </summary>
internal sealed class RecceVideoMapPositionService
{
    /// <summary>
    /// Interpolates linearly between the two route points whose stage times enclose stageMs; the
    /// route is in note order. Outside the route's time span, or on a route with no segment of
    /// increasing time, there is no position. For example, halfway in time between two notes gives
    /// the midpoint of their coordinates.
    /// </summary>
    internal bool TryGetPosition(IReadOnlyList<RecceTimedGpsPoint> route, long stageMs, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;
        for (int index = 1; index < route.Count; index++)
        {
            RecceTimedGpsPoint first = route[index - 1];
            RecceTimedGpsPoint second = route[index];
            if (second.StageElapsedMs <= first.StageElapsedMs
                || stageMs < first.StageElapsedMs
                || stageMs > second.StageElapsedMs)
                continue;

            double ratio = (stageMs - first.StageElapsedMs) / (double)(second.StageElapsedMs - first.StageElapsedMs);
            latitude = first.Latitude + (second.Latitude - first.Latitude) * ratio;
            longitude = first.Longitude + (second.Longitude - first.Longitude) * ratio;
            return true;
        }

        return false;
    }
}
