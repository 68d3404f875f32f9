/*
 * Changes one partial distance while keeping its sum with the following leg fixed, so growth is
 * capped by the next leg and shrinking lengthens it; negative inputs clamp to zero.
 */
namespace RecceNotesPcViewerEditor;

internal static class DistanceChangeService
{
    /// <summary>
    /// With current 100, requested 180 and next 50, delta 80 exceeds 50, so the target becomes 150,
    /// delta 50 and next 0. Without a next leg the clamped request is applied as is.
    /// </summary>
    internal static DistanceChangeResult CalculatePartialDistanceChange(
        decimal currentPartialDistance,
        decimal requestedPartialDistance,
        decimal? nextPartialDistance)
    {
        var targetPartialDistance = Math.Max(0m, requestedPartialDistance);
        var delta = targetPartialDistance - currentPartialDistance;
        if (delta == 0m || !nextPartialDistance.HasValue)
        {
            return new DistanceChangeResult(targetPartialDistance, delta, nextPartialDistance);
        }

        var nextLeg = Math.Max(0m, nextPartialDistance.Value);
        if (delta > 0m && delta > nextLeg)
        {
            targetPartialDistance = currentPartialDistance + nextLeg;
            delta = targetPartialDistance - currentPartialDistance;
        }

        return new DistanceChangeResult(
            targetPartialDistance,
            delta,
            Math.Max(0m, nextLeg - delta));
    }
}
