/*
 * Handles the structural START and END notes of a recce note list: which note row is active, the
 * JSON for a new START note, and the stage time of each boundary. Timed GPS routes give estimates
 * for boundaries dragged on the map, by projecting the point onto route segments. Save-time
 * normalization clears the manual fields, and the symbol service picks a flag.
 * SynchronizeActiveBoundaries recomputes START and END times from the other active notes and the
 * video end. It leaves alone any boundary whose reccePcEditor object names the map-drag source
 * constant.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Remembers one active note row and checks it against the current collection on every read or
/// write, so a row removed from the list is never handed back.
/// </summary>
internal sealed class RecceSelectedNoteController
{
    /// <summary>
    /// Null means no active note; it is set only through SetActive and GetActive, and cleared by
    /// Reset.
    /// </summary>
    private NoteRow? _activeNote;

    internal NoteRow? ActiveNote => _activeNote;

    internal void Reset() => _activeNote = null;

    /// <summary>
    /// A row that is not in the given collection is stored as null rather than rejected, so a stale
    /// selection clears the active note.
    /// </summary>
    internal void SetActive(NoteRow? row, ObservableCollection<NoteRow> notes)
    {
        _activeNote = row != null && notes.Contains(row) ? row : null;
    }

    /// <summary>
    /// Prefers the remembered note if it is still in the list; otherwise adopts the card selection
    /// when that is in the list, and otherwise clears the state and returns null.
    /// </summary>
    internal NoteRow? GetActive(ObservableCollection<NoteRow> notes, NoteRow? cardSelection)
    {
        if (_activeNote != null && notes.Contains(_activeNote)) return _activeNote;
        if (cardSelection != null && notes.Contains(cardSelection))
        {
            _activeNote = cardSelection;
            return cardSelection;
        }

        _activeNote = null;
        return null;
    }
}

internal static class RecceStartNoteCreationService
{
    /// <summary>
    /// Builds a complete START note object with zero distances, empty direction, grade and suffix,
    /// and a standalone composition. sessionId and gps are deep-cloned because a System.Text.Json
    /// node can belong to only one parent. A blank time becomes "00:00", and a blank label makes
    /// both text and compatText "START"; otherwise both get the trimmed label.
    /// </summary>
    internal static JsonObject Create(
        long noteId,
        JsonNode? sessionId,
        int order,
        string time,
        long stageElapsedMs,
        JsonObject? gps,
        string startLabel) =>
        new()
        {
            ["id"] = noteId,
            ["sessionId"] = sessionId?.DeepClone(),
            ["order"] = order,
            ["time"] = string.IsNullOrWhiteSpace(time) ? "00:00" : time,
            ["partialDistance"] = JsonNodeValueService.CreateNumberNode(0m),
            ["totalDistance"] = JsonNodeValueService.CreateNumberNode(0m),
            ["direction"] = string.Empty,
            ["grade"] = string.Empty,
            ["text"] = string.IsNullOrWhiteSpace(startLabel) ? "START" : startLabel.Trim(),
            ["compatText"] = string.IsNullOrWhiteSpace(startLabel) ? "START" : startLabel.Trim(),
            ["manualSuffix"] = string.Empty,
            ["symbolIds"] = new JsonArray(),
            ["symbolSnapshots"] = new JsonArray(),
            ["segments"] = new JsonArray(),
            ["composition"] = new JsonObject
            {
                ["primarySourceNoteId"] = null,
                ["consumedSourceNoteIds"] = new JsonArray(),
                ["consumedByNoteId"] = null,
                ["role"] = "standalone"
            },
            ["noteKind"] = "START",
            ["capturedAngle"] = 0,
            ["showDistance"] = false,
            ["showDirection"] = false,
            ["gps"] = gps?.DeepClone(),
            ["legacyAngle"] = 0,
            ["stageElapsedMs"] = stageElapsedMs,
            ["reccePcEditor"] = new JsonObject
            {
                ["noteState"] = "new"
            }
        };
}

/// <summary>
/// Route-projection estimates of the stage timestamp for structural notes placed on the map.
/// </summary>
internal static class RecceStructuralNoteMapTimelineService
{
    /// <summary>
    /// Marker value compared case-insensitively by the timeline service to decide whether a
    /// boundary keeps its stored time.
    /// </summary>
    internal const string MapDragEstimateSource = "map_route_projection_estimate";

    /// <summary>
    /// Extrapolates backwards along the first route segment. It succeeds only when the point
    /// projects at or before route[0] (ratio not above 0) and time increases along the segment.
    /// Example: times 1000 and 3000 ms with ratio -0.25 give 1000 + 2000 × -0.25 = 500. The result
    /// is not clamped, so a far-off point can yield a negative value.
    /// </summary>
    internal static bool TryResolveStartFromLeadingSegment(
        double latitude,
        double longitude,
        IReadOnlyList<RecceTimedGpsPoint> route,
        out long stageCoordinateMs,
        out double segmentRatio)
    {
        stageCoordinateMs = 0;
        segmentRatio = 0;
        if (!IsValidGps(latitude, longitude) || route.Count < 2) return false;

        RecceTimedGpsPoint first = route[0];
        RecceTimedGpsPoint second = route[1];
        if (!TryProjectUnclamped(latitude, longitude, first, second, out segmentRatio)) return false;
        if (second.StageElapsedMs <= first.StageElapsedMs || segmentRatio > 0d) return false;

        stageCoordinateMs = ResolveStageCoordinate(first, second, segmentRatio);
        return true;
    }

    /// <summary>
    /// Mirror of the start case on the last segment: succeeds only for ratio of at least 1, beyond
    /// the final point. Example: times 8000 and 10000 ms with ratio 1.5 give 11000; with
    /// maximumStageMs 10500 the result is capped to 10500. It is also floored at zero.
    /// </summary>
    internal static bool TryResolveFinishFromTrailingSegment(
        double latitude,
        double longitude,
        IReadOnlyList<RecceTimedGpsPoint> route,
        long? maximumStageMs,
        out long stageCoordinateMs,
        out double segmentRatio)
    {
        stageCoordinateMs = 0;
        segmentRatio = 0;
        if (!IsValidGps(latitude, longitude) || route.Count < 2) return false;

        RecceTimedGpsPoint first = route[route.Count - 2];
        RecceTimedGpsPoint second = route[route.Count - 1];
        if (!TryProjectUnclamped(latitude, longitude, first, second, out segmentRatio)) return false;
        if (second.StageElapsedMs <= first.StageElapsedMs || segmentRatio < 1d) return false;

        stageCoordinateMs = Math.Max(0, ResolveStageCoordinate(first, second, segmentRatio));
        if (maximumStageMs.HasValue) stageCoordinateMs = Math.Min(stageCoordinateMs, Math.Max(0, maximumStageMs.Value));
        return true;
    }

    /// <summary>
    /// Finds the nearest point on the whole route and interpolates its time. Coordinates are mapped
    /// to a flat metre grid centred on the query point, so the query sits at the origin. Segments
    /// with invalid GPS, non-increasing time or near-zero length are skipped. On equal distances
    /// the earlier segment wins, because only a strictly smaller distance replaces the best.
    /// </summary>
    internal static bool TryResolveFromRoute(
        double latitude,
        double longitude,
        IReadOnlyList<RecceTimedGpsPoint> route,
        long? maximumStageMs,
        out long estimatedStageMs)
    {
        estimatedStageMs = 0;
        if (!IsValidGps(latitude, longitude) || route.Count < 2) return false;
        const double metresPerDegreeLatitude = 111320.0;
        // The cosine is floored at 0.01 so the longitude scale cannot collapse to zero near the
        // poles.
        double metresPerDegreeLongitude = metresPerDegreeLatitude * Math.Max(0.01, Math.Cos(latitude * Math.PI / 180.0));
        double bestDistanceSquared = double.MaxValue;
        double bestStageCoordinateMs = 0;
        bool found = false;
        for (int index = 1; index < route.Count; index++)
        {
            RecceTimedGpsPoint first = route[index - 1];
            RecceTimedGpsPoint second = route[index];
            if (!IsValidGps(first.Latitude, first.Longitude) ||
                !IsValidGps(second.Latitude, second.Longitude) ||
                second.StageElapsedMs <= first.StageElapsedMs) continue;

            double firstX = (first.Longitude - longitude) * metresPerDegreeLongitude;
            double firstY = (first.Latitude - latitude) * metresPerDegreeLatitude;
            double secondX = (second.Longitude - longitude) * metresPerDegreeLongitude;
            double secondY = (second.Latitude - latitude) * metresPerDegreeLatitude;
            double deltaX = secondX - firstX;
            double deltaY = secondY - firstY;
            double lengthSquared = deltaX * deltaX + deltaY * deltaY;
            if (lengthSquared <= 0.000001) continue;
            // Projects the origin onto the segment: ratio 0 is the first point and 1 the second.
            // Clamping keeps the closest point on the segment itself, unlike the unclamped
            // projection used for the start and finish cases.
            double ratio = Math.Clamp(-(firstX * deltaX + firstY * deltaY) / lengthSquared, 0.0, 1.0);
            double closestX = firstX + deltaX * ratio;
            double closestY = firstY + deltaY * ratio;
            double distanceSquared = closestX * closestX + closestY * closestY;
            if (distanceSquared >= bestDistanceSquared) continue;

            found = true;
            bestDistanceSquared = distanceSquared;
            bestStageCoordinateMs = first.StageElapsedMs + (second.StageElapsedMs - first.StageElapsedMs) * ratio;
        }

        if (!found) return false;
        // Rounds half away from zero, floors at zero and, when given, caps at a non-negative
        // maximum. Example: 1234.5 becomes 1235.
        long estimate = bestStageCoordinateMs >= long.MaxValue ? long.MaxValue :
            Math.Max(0, (long)Math.Round(bestStageCoordinateMs, MidpointRounding.AwayFromZero));
        if (maximumStageMs.HasValue) estimate = Math.Min(estimate, Math.Max(0, maximumStageMs.Value));
        estimatedStageMs = estimate;
        return true;
    }
    /// <summary>
    /// Rejects NaN, infinities and anything outside ±90 latitude or ±180 longitude.
    /// </summary>
    private static bool IsValidGps(double latitude, double longitude) =>
        !double.IsNaN(latitude) && !double.IsInfinity(latitude) &&
        !double.IsNaN(longitude) && !double.IsInfinity(longitude) &&
        latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;

    /// <summary>
    /// Same flat-grid projection as TryResolveFromRoute but without clamping, so the ratio can fall
    /// before 0 or past 1. It fails for invalid endpoints, a segment under about a millimetre long,
    /// or a non-finite ratio.
    /// </summary>
    private static bool TryProjectUnclamped(
        double latitude,
        double longitude,
        RecceTimedGpsPoint first,
        RecceTimedGpsPoint second,
        out double ratio)
    {
        ratio = 0;
        if (!IsValidGps(first.Latitude, first.Longitude) || !IsValidGps(second.Latitude, second.Longitude)) return false;
        const double metresPerDegreeLatitude = 111_320.0;
        double metresPerDegreeLongitude = metresPerDegreeLatitude * Math.Max(0.01, Math.Cos(latitude * Math.PI / 180.0));
        double firstX = (first.Longitude - longitude) * metresPerDegreeLongitude;
        double firstY = (first.Latitude - latitude) * metresPerDegreeLatitude;
        double secondX = (second.Longitude - longitude) * metresPerDegreeLongitude;
        double secondY = (second.Latitude - latitude) * metresPerDegreeLatitude;
        double deltaX = secondX - firstX;
        double deltaY = secondY - firstY;
        double lengthSquared = deltaX * deltaX + deltaY * deltaY;
        if (lengthSquared <= 0.000001) return false;
        ratio = -(firstX * deltaX + firstY * deltaY) / lengthSquared;
        return !double.IsNaN(ratio) && !double.IsInfinity(ratio);
    }

    /// <summary>
    /// Interpolates the time linearly and saturates at the long range before rounding, so an
    /// out-of-range double is never cast.
    /// </summary>
    private static long ResolveStageCoordinate(RecceTimedGpsPoint first, RecceTimedGpsPoint second, double ratio)
    {
        double value = first.StageElapsedMs + (second.StageElapsedMs - first.StageElapsedMs) * ratio;
        if (value >= long.MaxValue) return long.MaxValue;
        if (value <= long.MinValue) return long.MinValue;
        return (long)Math.Round(value, MidpointRounding.AwayFromZero);
    }
}

/// <summary>Centralized save-time normalization for structural notes.</summary>
internal static class RecceStructuralNoteStorageService
{
    /// <summary>
    /// Returns true only when it altered the note. Non-structural notes pass through untouched.
    /// </summary>
    internal static bool NormalizeForSave(JsonObject note)
    {
        ArgumentNullException.ThrowIfNull(note);
        if (!RecceStructuralNotePolicy.IsStructural(note)) return false;

        bool changed = false;
        if (!string.IsNullOrWhiteSpace(JsonNodeValueService.GetString(note, "direction", ""))) { note["direction"] = string.Empty; changed = true; }
        // The GRADE entry holds the structural marker, so it must never be serialized as a manual value.
        if (!string.IsNullOrWhiteSpace(JsonNodeValueService.GetString(note, "grade", ""))) { note["grade"] = string.Empty; changed = true; }
        // A missing, non-boolean or true showDirection is rewritten as false; only an existing
        // false counts as unchanged.
        if (((note["showDirection"] as JsonValue)?.TryGetValue<bool>(out bool showDirection) != true || showDirection)) { note["showDirection"] = false; changed = true; }
        return changed;
    }
}

/// <summary>Resolves displayed symbols for structural notes without writing metadata into note JSON.</summary>
internal static class RecceStructuralNoteSymbolService
{
    /// <summary>
    /// Shared static definitions, so Resolve returns the same instances for every note.
    /// </summary>
    private static readonly RecceSymbolDefinition Start = new("recceeditor:structural:start", "START", "Bandeira de partida", "START",
        "M 260 850 L 260 150 M 260 180 C 410 90 560 260 740 150 L 740 500 C 570 610 420 430 260 520");
    private static readonly RecceSymbolDefinition Finish = new("recceeditor:structural:finish", "FINISH", "Bandeira de chegada", "FINISH",
        "M 250 850 L 250 150 M 250 180 L 750 180 L 750 520 L 250 520 Z M 375 180 L 375 520 M 500 180 L 500 520 M 625 180 L 625 520 M 250 293 L 750 293 M 250 407 L 750 407 M 250 180 L 375 293 M 500 180 L 625 293 M 375 293 L 500 407 M 625 293 L 750 407 M 250 407 L 375 520 M 500 407 L 625 520");

    /// <summary>
    /// START is tested first, so a note that the policy treats as both start and end gets the start
    /// flag; notes that are neither get null.
    /// </summary>
    internal static RecceSymbolDefinition? Resolve(JsonObject noteJson)
    {
        if (RecceStructuralNotePolicy.IsStart(noteJson)) return Start;
        if (RecceStructuralNotePolicy.IsEnd(noteJson)) return Finish;
        return null;
    }
}

/// <summary>
/// Timeline services for structural notes without a map-drag estimate. START is placed at zero; END is placed
/// at the video end when it lies after the last active note, otherwise one boundary interval after the last active note.
/// </summary>
internal static class RecceStructuralNoteTimelineService
{
    /// <summary>
    /// Gap used when the other notes give no positive interval, for example when there are zero or
    /// one of them.
    /// </summary>
    private const long DefaultBoundaryIntervalMs = 1_000;
    private const long MinimumBoundaryIntervalMs = 250;
    private const long MaximumBoundaryIntervalMs = 60_000;

    internal static long ResolveStartStageElapsedMs() => 0;

    /// <summary>
    /// Negative times count as zero before sorting. A video end later than the last note wins.
    /// Otherwise the latest positive gap between consecutive notes is clamped to 250–60000 ms and
    /// added. Example: [-5, 1000, 3000, 3000] with no video end gives gaps 1000 and 2000, so the
    /// result is 3000 + 2000 = 5000. With a video end of 4000 the result is 4000.
    /// </summary>
    internal static long ResolveEndStageElapsedMs(IEnumerable<long> activeStageElapsedValues, long? videoEndStageMs)
    {
        List<long> recorded = activeStageElapsedValues.Select(value => Math.Max(0L, value)).OrderBy(value => value).ToList();
        long lastNote = recorded.Count == 0 ? 0 : recorded[^1];
        if (videoEndStageMs is { } videoEnd && videoEnd > lastNote) return videoEnd;
        List<long> positiveIntervals = new();
        for (int index = 1; index < recorded.Count; index++)
        {
            long interval = recorded[index] - recorded[index - 1];
            if (interval > 0) positiveIntervals.Add(interval);
        }
        long boundaryInterval = positiveIntervals.Count == 0 ? DefaultBoundaryIntervalMs : positiveIntervals[^1];
        boundaryInterval = Math.Clamp(boundaryInterval, MinimumBoundaryIntervalMs, MaximumBoundaryIntervalMs);
        // Saturates at long.MaxValue instead of overflowing.
        return lastNote <= long.MaxValue - boundaryInterval ? lastNote + boundaryInterval : long.MaxValue;
    }

    /// <summary>
    /// Considers only non-deleted notes in Order sequence, using the first START and the last END.
    /// The END's own time is left out of the values used to place it. Returns true if either
    /// boundary was rewritten.
    /// </summary>
    internal static bool SynchronizeActiveBoundaries(IEnumerable<NoteRow> notes, long? videoEndStageMs)
    {
        ArgumentNullException.ThrowIfNull(notes);
        List<NoteRow> active = notes.Where(note => !note.IsDeleted).OrderBy(note => note.Order).ToList();
        bool changed = false;
        NoteRow? start = active.FirstOrDefault(note => note.IsStart);
        if (start != null && !HasMapDragEstimate(start)) changed |= SetStageElapsed(start, ResolveStartStageElapsedMs());
        NoteRow? end = active.LastOrDefault(note => note.IsEnd);
        if (end != null && !HasMapDragEstimate(end))
        {
            long endStage = ResolveEndStageElapsedMs(active.Where(note => !ReferenceEquals(note, end)).Select(note => note.StageElapsedMs), videoEndStageMs);
            changed |= SetStageElapsed(end, endStage);
        }
        return changed;
    }

    private static bool HasMapDragEstimate(NoteRow row) =>
        string.Equals(JsonNodeValueService.GetString(row.Json["reccePcEditor"] as JsonObject, "structuralTimelineSource", ""),
            RecceStructuralNoteMapTimelineService.MapDragEstimateSource, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes both the row property and the JSON field, so the two stay in step. It skips the write
    /// only when both already equal the zero-floored value.
    /// </summary>
    private static bool SetStageElapsed(NoteRow row, long value)
    {
        value = Math.Max(0, value);
        bool unchanged = row.StageElapsedMs == value;
        long? persistedValue = TryGetPersistedStageElapsed(row.Json);
        if (unchanged && persistedValue == value) return false;
        row.SetStageElapsedMs(value);
        row.Json["stageElapsedMs"] = value;
        return true;
    }

    /// <summary>
    /// Accepts a stored long, int or double (rounded). Any other value, or none, returns null,
    /// which makes SetStageElapsed rewrite the field.
    /// </summary>
    private static long? TryGetPersistedStageElapsed(JsonObject note)
    {
        if (note["stageElapsedMs"] is not JsonValue value) return null;
        if (value.TryGetValue<long>(out long longValue)) return longValue;
        if (value.TryGetValue<int>(out int intValue)) return intValue;
        if (value.TryGetValue<double>(out double doubleValue)) return (long)Math.Round(doubleValue);
        return null;
    }
}
