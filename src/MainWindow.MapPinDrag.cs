/*
 * Handles a note pin that has been dragged on the map. It saves an undo snapshot, stores the new
 * GPS position, rebuilds the partial distances between neighbouring notes, re-estimates stage
 * timing, then writes every note back to JSON and refreshes the totals, map, video and card list.
 * Distance changes are recorded as paired metadata under each note's "reccePcEditor" object. The
 * moved note names its target, and the target names its source and keeps the original and adjusted
 * partials, so either side can find the other by note id or row key. Start and finish notes follow
 * their own timeline paths. The file also opens and closes the notebook page and switches the
 * header menus to match.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Wpf;

namespace RecceNotesPcViewerEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Entry point after a drag ends, with the dropped coordinates. The order matters: the snapshot
    /// is taken before anything is mutated, GPS is set before distances are rebuilt, and JSON is
    /// written only after both distances and timeline have settled.
    /// </summary>
    private void ApplyMapDraggedNotePosition(NoteRow row, double latitude, double longitude)
    {
        // A locked or immovable note gets no data change. Re-sending the stored notes and
        // reselecting redraws the pin where the model still places it.
        if (!_editNotesEnabled || !row.CanMoveOnMap)
        {
            SendNotesToMap(fitView: false);
            SelectNoteOnMap(row.RowKey, false);
            return;
        }

        NoteRow? nextNote = FindNextActiveNoteAfter(row);
        // Captures everything a drag can alter: a deep clone of the row's "gps" node, its partial
        // distance, the next active note and its partial, every note's elapsed time (a start drag
        // shifts them all), the row's structural timeline metadata ("" when absent), the video
        // start offset and the stage start timestamp.
        _lastMapPinDragUndo = new MapPinDragUndoSnapshot(
            row,
            row.Json["gps"]?.DeepClone(),
            row.RawPartialDistance,
            nextNote,
            nextNote?.RawPartialDistance,
            row.StageElapsedMs,
            GetString(row.Json["reccePcEditor"] as JsonObject, "structuralTimelineSource", ""),
            GetString(row.Json["reccePcEditor"] as JsonObject, "structuralTimelineUpdatedAt", ""),
            _notes.ToDictionary(note => note, note => note.StageElapsedMs),
            _videoStartOffsetMs,
            _lastStageStartTimestampIso);

        // The new position must be in place before the rebuild, because the rebuild compares each
        // note's GPS against its original to decide which pairs to recompute.
        row.SetGpsPosition(latitude, longitude);
        int distanceRowsChanged = RebuildMapDragDistanceState();

        // Para notas comuns, tenta calcular o novo instante pela projecção no trajecto;
        // se não conseguir, preserva o tempo.
        bool timelineChanged = TryEstimateNoteTimelineAfterMapDrag(row, out string timelineDetail);
        // Start and end rows already handled their own boundary in the estimate above. Only
        // ordinary notes trigger a resync of the structural boundaries. The synchronize call sits
        // on the left of || so it always runs and is never short-circuited by an earlier change.
        if (!row.IsStart && !row.IsEnd)
        {
            timelineChanged = SynchronizeStructuralVideoTimeline()
                || timelineChanged;
        }

        // One log line sums up the drag: how many partials changed, whether the timeline moved,
        // and the estimator's detail text.
        RecceDiagnosticsService.LogNoteOperation(
            "map-drag",
            row,
            $"gps=updated · distances={distanceRowsChanged.ToString(CultureInfo.InvariantCulture)} · timeline={(timelineChanged ? "updated" : "stable")} · {timelineDetail}");

        // Every note is written back, not only the dragged one. The distance rebuild and a
        // start-boundary shift can both change other rows.
        foreach (NoteRow note in _notes)
            note.WriteToJson();

        // Totals are recomputed from the written values before the session is marked dirty and the
        // UI is refreshed. The card list, map selection, video seek and overlay then all reflect
        // the new position and time.
        RecalculateTotals(showErrors: true);
        _session.MarkNotesDirty();
        NotesCardList.Items.Refresh();
        ApplyExternalNoteSelection(row, true);
        SendNotesToMap(fitView: false);
        SelectNoteOnMap(row.RowKey, false);
        SeekVideoForNote(row, false, "map-drag");
        UpdateLiveVideoPositionOnMap();
        UpdateVideoNoteOverlay(row, true);
        UpdateFileState();
    }

    /// <summary>
    /// Gives the dragged note a new stage time by projecting its position onto a route made from
    /// the other notes. Returns true only when the elapsed time actually changed. On failure the
    /// time is left as it was and detail explains why.
    /// </summary>
    private bool TryEstimateNoteTimelineAfterMapDrag(
        NoteRow row,
        out string detail)
    {
        // Start and end notes are boundaries and use the structural path instead of the ordinary
        // route projection.
        if (row.IsStart || row.IsEnd)
            return TryEstimateStructuralTimelineAfterMapDrag(row, out detail);

        detail = "note=no-gps";
        if (row.IsDeleted
            || row.LatitudeValue is not { } latitude
            || row.LongitudeValue is not { } longitude)
            return false;

        // Anchors are every other active note that has coordinates, sorted by Order, each carrying
        // its current elapsed time. The dragged row is left out so its stale time cannot anchor
        // its own estimate.
        List<RecceTimedGpsPoint> route = _notes
            .Where(note => !note.IsDeleted
                && !ReferenceEquals(note, row)
                && note.LatitudeValue.HasValue
                && note.LongitudeValue.HasValue)
            .OrderBy(note => note.Order)
            .Select(note => new RecceTimedGpsPoint(
                note.LatitudeValue!.Value,
                note.LongitudeValue!.Value,
                note.StageElapsedMs))
            .ToList();

        // The video's end, expressed in stage milliseconds, is passed only when a video is loaded
        // with a positive duration and a known start offset. Otherwise the resolver receives null.
        long? videoCoordinate = _isVideoLoaded && _videoDurationMs > 0L
            && _videoStartOffsetMs.HasValue
            ? VideoMsToStageMs(_videoDurationMs)
            : null;

        if (!RecceStructuralNoteMapTimelineService.TryResolveFromRoute(
                latitude,
                longitude,
                route,
                videoCoordinate,
                out long estimatedStageElapsedMs))
        {
            detail = "note=no-route-projection · anchors="
                + route.Count.ToString(CultureInfo.InvariantCulture);
            return false;
        }

        // The comparison is made before the setter runs. Both the row model and its JSON
        // "stageElapsedMs" are updated so they stay in step.
        bool changed = row.StageElapsedMs != estimatedStageElapsedMs;
        row.SetStageElapsedMs(estimatedStageElapsedMs);
        row.Json["stageElapsedMs"] = estimatedStageElapsedMs;
        detail = "note=route-projection · anchors="
            + route.Count.ToString(CultureInfo.InvariantCulture)
            + " · stageMs="
            + estimatedStageElapsedMs.ToString(CultureInfo.InvariantCulture);
        return changed;
    }

    /// <summary>
    /// Re-times a dragged start or finish note against a route that leaves out all start and end
    /// notes. The start is handed to the video-boundary logic, while the finish is projected on the
    /// trailing segment of the route.
    /// </summary>
    private bool TryEstimateStructuralTimelineAfterMapDrag(
        NoteRow row,
        out string detail)
    {
        detail = "boundary=not-applicable";
        // By operator precedence this reads (neither start nor end) or deleted, so only a live
        // boundary row goes on.
        if (!row.IsStart && !row.IsEnd || row.IsDeleted)
            return false;

        if (row.LatitudeValue is not { } latitude
            || row.LongitudeValue is not { } longitude)
        {
            detail = "boundary=no-gps";
            return false;
        }

        List<RecceTimedGpsPoint> route = _notes
            .Where(note => !note.IsDeleted
                && !note.IsStart
                && !note.IsEnd
                && note.LatitudeValue.HasValue
                && note.LongitudeValue.HasValue)
            .OrderBy(note => note.Order)
            .Select(note => new RecceTimedGpsPoint(
                note.LatitudeValue!.Value,
                note.LongitudeValue!.Value,
                note.StageElapsedMs))
            .ToList();

        if (row.IsStart)
            return TryApplyMovedStartVideoBoundary(row, latitude, longitude, route, out detail);

        // Same video-end coordinate as in the ordinary path: null unless video is loaded, its
        // duration is positive and the start offset is known.
        long? videoCoordinate = _isVideoLoaded && _videoDurationMs > 0L
            && _videoStartOffsetMs.HasValue
            ? VideoMsToStageMs(_videoDurationMs)
            : null;

        if (!RecceStructuralNoteMapTimelineService.TryResolveFinishFromTrailingSegment(
                latitude,
                longitude,
                route,
                videoCoordinate,
                out long estimatedFinishMs,
                out double ratio))
        {
            detail = "boundary=finish · result=no-trailing-projection";
            return false;
        }

        // Change detection happens before the write. The extension metadata then records the
        // map-drag source and a UTC round-trip timestamp, which undo can later restore or remove.
        bool changed = row.StageElapsedMs != estimatedFinishMs;
        row.SetStageElapsedMs(estimatedFinishMs);
        row.Json["stageElapsedMs"] = estimatedFinishMs;
        JsonObject ext = GetOrCreateObject(row.Json, "reccePcEditor");
        ext["structuralTimelineSource"] = RecceStructuralNoteMapTimelineService.MapDragEstimateSource;
        ext["structuralTimelineUpdatedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        detail = "boundary=finish · ratio="
            + ratio.ToString("0.###", CultureInfo.InvariantCulture)
            + " · stageMs="
            + estimatedFinishMs.ToString(CultureInfo.InvariantCulture);
        return changed;
    }

    /// <summary>
    /// Moving the start pin moves the video start offset instead of giving the start a non-zero
    /// time. The projected coordinate is added to the offset, and the actual delta after clamping
    /// is removed from every other active note. Returns false without changing anything when sync
    /// is unknown, there is no projection, or the clamped delta is zero.
    /// </summary>
    private bool TryApplyMovedStartVideoBoundary(
        NoteRow row,
        double latitude,
        double longitude,
        IReadOnlyList<RecceTimedGpsPoint> route,
        out string detail)
    {
        // Without a known video start offset there is nothing to shift, so the drag leaves timing
        // untouched.
        if (!_videoStartOffsetMs.HasValue)
        {
            detail = "boundary=start · result=video-sync-unavailable";
            return false;
        }

        if (!RecceStructuralNoteMapTimelineService.TryResolveStartFromLeadingSegment(
                latitude,
                longitude,
                route,
                out long startCoordinateMs,
                out double ratio))
        {
            detail = "boundary=start · result=no-leading-projection";
            return false;
        }

        long previousBoundaryMs = _videoStartOffsetMs.Value;
        // The offset is clamped to 0 up to the video duration, or has no upper bound when no video
        // is loaded. Example: offset 12000, coordinate 3500, duration 14000 gives candidate 15500,
        // clamped to 14000, so the actual delta is 2000.
        long candidateOffsetMs = previousBoundaryMs + startCoordinateMs;
        long maximumOffsetMs = _isVideoLoaded && _videoDurationMs > 0L
            ? _videoDurationMs
            : long.MaxValue;
        long clampedOffsetMs = Math.Clamp(candidateOffsetMs, 0L, maximumOffsetMs);
        long actualDeltaMs = clampedOffsetMs - previousBoundaryMs;

        // A zero delta, for example an offset already at 0 with a negative coordinate, changes
        // nothing. The detail still reports the ratio and coordinate for the log.
        if (actualDeltaMs == 0L)
        {
            detail = "boundary=start · ratio="
                + ratio.ToString("0.###", CultureInfo.InvariantCulture)
                + " · coordinateMs="
                + startCoordinateMs.ToString(CultureInfo.InvariantCulture)
                + " · offsetMs="
                + previousBoundaryMs.ToString(CultureInfo.InvariantCulture);
            return false;
        }

        // Notes move the opposite way to the offset. With delta 2000, a note at 5000 becomes 3000
        // and a note at 1500 is floored to 0 by ShiftStageElapsed.
        foreach (NoteRow note in _notes.Where(note => !note.IsDeleted && !ReferenceEquals(note, row)))
        {
            long shifted = ShiftStageElapsed(note.StageElapsedMs, -actualDeltaMs);
            note.SetStageElapsedMs(shifted);
            note.Json["stageElapsedMs"] = shifted;
        }

        // The start note always sits at 0 on the stage clock. The stage start timestamp moves by
        // the same delta as the offset, and sync metadata is rewritten with a forced timestamp.
        row.SetStageElapsedMs(0L);
        row.Json["stageElapsedMs"] = 0;
        _videoStartOffsetMs = clampedOffsetMs;
        _lastStageStartTimestampIso = ShiftTimestampIso(_lastStageStartTimestampIso, actualDeltaMs);
        WriteVideoSyncMetadataToCurrentClassification("map-start", forceTimestamp: true);

        JsonObject ext = GetOrCreateObject(row.Json, "reccePcEditor");
        ext["structuralTimelineSource"] = RecceStructuralNoteMapTimelineService.MapDragEstimateSource;
        ext["structuralTimelineUpdatedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        detail = "boundary=start · ratio="
            + ratio.ToString("0.###", CultureInfo.InvariantCulture)
            + " · coordinateMs="
            + startCoordinateMs.ToString(CultureInfo.InvariantCulture)
            + " · offsetMs="
            + previousBoundaryMs.ToString(CultureInfo.InvariantCulture)
            + "->"
            + clampedOffsetMs.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Undoes the timeline side of a drag using the snapshot. Rows no longer in _notes are skipped.
    /// The video sync metadata is rewritten only for a start row, which is the only case where the
    /// forward path changed it.
    /// </summary>
    private void RestoreStructuralTimelineSnapshot(
        NoteRow row,
        MapPinDragUndoSnapshot undo)
    {
        foreach (KeyValuePair<NoteRow, long> snapshot in undo.TimelineSnapshot)
        {
            if (!_notes.Contains(snapshot.Key))
                continue;

            snapshot.Key.SetStageElapsedMs(snapshot.Value);
            snapshot.Key.Json["stageElapsedMs"] = snapshot.Value;
        }

        _videoStartOffsetMs = undo.VideoStartOffsetMs;
        _lastStageStartTimestampIso = undo.StageStartTimestampIso;
        if (row.IsStart)
            WriteVideoSyncMetadataToCurrentClassification("map-start-undo", forceTimestamp: true);

        JsonObject ext = GetOrCreateObject(row.Json, "reccePcEditor");
        // The snapshot stored "" for absent keys, so a blank value removes the key instead of
        // writing an empty string.
        if (string.IsNullOrWhiteSpace(undo.TimelineSource))
            ext.Remove("structuralTimelineSource");
        else
            ext["structuralTimelineSource"] = undo.TimelineSource;

        if (string.IsNullOrWhiteSpace(undo.TimelineUpdatedAt))
            ext.Remove("structuralTimelineUpdatedAt");
        else
            ext["structuralTimelineUpdatedAt"] = undo.TimelineUpdatedAt;
    }

    /// <summary>
    /// Adds a signed delta to an elapsed time without overflowing, saturating at long.MaxValue and
    /// flooring at 0. Examples: (500, -2000) gives 0, (long.MaxValue - 10, 100) gives
    /// long.MaxValue, and (3000, -1000) gives 2000.
    /// </summary>
    private static long ShiftStageElapsed(long value, long delta)
    {
        if (delta > 0L && value > long.MaxValue - delta)
            return long.MaxValue;

        if (delta < 0L && value < -delta)
            return 0L;

        return Math.Max(0L, value + delta);
    }

    /// <summary>
    /// Moves an ISO timestamp by deltaMs and returns it in round-trip "O" format. Blank or
    /// unparseable input is returned unchanged. So is a result outside the DateTimeOffset range,
    /// via the caught exception.
    /// </summary>
    private static string? ShiftTimestampIso(string? value, long deltaMs)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset timestamp))
        {
            return value;
        }

        try
        {
            return timestamp
                .AddMilliseconds(deltaMs)
                .ToString("O", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return value;
        }
    }

    /// <summary>
    /// Hands the whole note list and the video-end stage coordinate (or null when video sync is
    /// incomplete) to the structural timeline service. Returns that service's report of whether any
    /// boundary changed.
    /// </summary>
    private bool SynchronizeStructuralVideoTimeline()
    {
        long? videoCoordinateMs = _isVideoLoaded && _videoDurationMs > 0L
            && _videoStartOffsetMs.HasValue
            ? VideoMsToStageMs(_videoDurationMs)
            : null;
        return RecceStructuralNoteTimelineService.SynchronizeActiveBoundaries(
            _notes,
            videoCoordinateMs);
    }

    /// <summary>
    /// Recomputes only the two partials next to one note. The dragged row's own partial becomes the
    /// GPS distance from the previous active note, and the next active note's partial becomes the
    /// distance from the dragged row. Returns how many partials changed.
    /// </summary>
    private int RecalculateDistancesAroundMapDraggedNote(NoteRow row)
    {
        if (row.IsDeleted)
            return 0;

        int rowsChanged = 0;

        NoteRow? previousNote = FindPreviousActiveNoteBefore(row);
        if (previousNote != null && TryCalculateGpsDistanceMeters(previousNote, row, out decimal distanceToDragged)
            && row.RawPartialDistance != distanceToDragged)
        {
            row.SetPartialDistanceInternal(distanceToDragged);
            row.MarkModified();
            rowsChanged++;
        }

        NoteRow? nextNote = FindNextActiveNoteAfter(row);
        if (nextNote != null && TryCalculateGpsDistanceMeters(row, nextNote, out decimal distanceToNext))
        {
            // On repeated drags, the original recorded by an earlier drag from this same source
            // wins over the current partial. That keeps the first pre-drag value as the baseline.
            decimal nextOriginalDistance = ReadReceivedMapDragDistanceOriginalPartial(nextNote, row)
                ?? nextNote.RawPartialDistance;

            if (nextNote.RawPartialDistance != distanceToNext)
            {
                nextNote.SetPartialDistanceInternal(distanceToNext);
                rowsChanged++;
            }

            // Metadata is kept only while the recomputed distance differs from that original.
            // Landing back on it clears the pairing.
            if (distanceToNext != nextOriginalDistance)
                WriteMapDragDistanceMetadata(row, nextNote, nextOriginalDistance, distanceToNext);
            else
                ClearMapDragDistanceMetadataForSource(row);
        }
        else
        {
            ClearMapDragDistanceMetadataForSource(row);
        }

        return rowsChanged;
    }

    /// <summary>
    /// Rebuilds all map-drag distance state from scratch. Example with A, B, C where only B moved:
    /// pair (A,B) sets B's partial and marks B modified, but writes no metadata because A did not
    /// move. Pair (B,C) sets C's partial and records B as the source with C's baseline.
    /// </summary>
    private int RebuildMapDragDistanceState()
    {
        // All pairing metadata is wiped first so that pairs which no longer involve a moved note
        // lose their old links.
        foreach (NoteRow note in _notes)
            ClearAllMapDragDistanceMetadata(note);

        int rowsChanged = 0;
        List<NoteRow> activeRows = _notes
            .OrderBy(n => n.Order)
            .Where(n => !n.IsDeleted)
            .ToList();

        for (int i = 1; i < activeRows.Count; i++)
        {
            NoteRow previous = activeRows[i - 1];
            NoteRow current = activeRows[i];
            bool previousMoved = previous.HasGpsChangedAgainstOriginal;
            bool currentMoved = current.HasGpsChangedAgainstOriginal;
            // Pairs where neither note has moved from its original GPS keep their stored partial.
            // Pairs where either side lacks coordinates are skipped as well.
            if (!previousMoved && !currentMoved)
                continue;

            if (!TryCalculateGpsDistanceMeters(previous, current, out decimal physicalDistance))
                continue;

            decimal baseline = ResolveMapDistanceBaseline(current);
            if (current.RawPartialDistance != physicalDistance)
            {
                current.SetPartialDistanceInternal(physicalDistance);
                rowsChanged++;
            }

            // Metadata always points from the earlier note to the later one, and is written only
            // when the earlier note moved and the physical distance differs from the baseline.
            if (previousMoved && physicalDistance != baseline)
                WriteMapDragDistanceMetadata(previous, current, baseline, physicalDistance);

            if (currentMoved)
                current.MarkModified();
        }

        foreach (NoteRow note in _notes)
            note.WriteToJson();

        RecalculateTotals(showErrors: true);
        return rowsChanged;
    }

    /// <summary>
    /// Computes the expected partial for a row: its original partial plus any deleted-distance
    /// carry (floored at 0) plus a manual compensation (may be negative), with the result floored
    /// at 0. Example: 120 + 30 - 200 = -50, returned as 0.
    /// </summary>
    internal static decimal ResolveMapDistanceBaseline(NoteRow row)
    {
        decimal baseline = Math.Max(0m, row.OriginalPartialDistance);
        if ((row.Json["reccePcEditor"] as JsonObject) is { } ext)
        {
            baseline += Math.Max(0m, GetDecimal(ext, "receivedDeletedDistanceCarryApplied") ?? 0m);
            if (GetDecimal(ext, "receivedManualDistanceCompensationApplied") is { } manual)
                baseline += manual;
        }

        return Math.Max(0m, baseline);
    }

    /// <summary>
    /// Walks back by position in _notes, not by Order, to the nearest non-deleted row. Returns null
    /// when the row is absent or is the first active one.
    /// </summary>
    private NoteRow? FindPreviousActiveNoteBefore(NoteRow row)
    {
        int currentIndex = _notes.IndexOf(row);
        if (currentIndex < 0)
            return null;

        for (int i = currentIndex - 1; i >= 0; i--)
        {
            if (!_notes[i].IsDeleted)
                return _notes[i];
        }

        return null;
    }

    /// <summary>
    /// Resolves, from a source note, the target it adjusted and that target's recorded original
    /// partial. Returns null when there is no target or the original is missing, since -1 stands
    /// for missing. The result feeds RestoreMapDragDistanceAdjustment.
    /// </summary>
    private (NoteRow Target, decimal OriginalPartial)? ReadMapDragDistanceRestoreTarget(NoteRow sourceRow)
    {
        NoteRow? targetRow = FindMapDragDistanceTarget(sourceRow);
        if (targetRow == null)
            return null;

        decimal originalDistance = GetSafeDecimal((targetRow.Json["reccePcEditor"] as JsonObject),
            "receivedMapDragDistanceOriginalPartial", fallback: -1m);
        if (originalDistance < 0m)
            return null;

        return (targetRow, originalDistance);
    }

    private NoteRow? FindMapDragDistanceTarget(NoteRow sourceRow)
    {
        JsonObject? ext = sourceRow.Json["reccePcEditor"] as JsonObject;
        if (ext == null)
            return null;

        // Note id is tried first, compared case-insensitively. The stored row key is the fallback,
        // and a missing or negative key gives null.
        string targetNoteId = GetString(ext, "mapDragDistanceTargetNoteId", "");
        if (!string.IsNullOrWhiteSpace(targetNoteId))
        {
            NoteRow? byNoteId = _notes.FirstOrDefault(n => string.Equals(n.NoteId, targetNoteId, StringComparison.OrdinalIgnoreCase));
            if (byNoteId != null)
                return byNoteId;
        }

        int targetRowKey = GetSafeInt(ext, "mapDragDistanceTargetRowKey", fallback: -1);
        if (targetRowKey < 0)
            return null;

        return _notes.FirstOrDefault(n => n.RowKey == targetRowKey);
    }

    private decimal? ReadReceivedMapDragDistanceOriginalPartial(NoteRow targetRow, NoteRow sourceRow)
    {
        JsonObject? ext = targetRow.Json["reccePcEditor"] as JsonObject;
        if (ext == null)
            return null;

        string sourceNoteId = GetString(ext, "receivedMapDragDistanceSourceNoteId", "");
        int sourceRowKey = GetSafeInt(ext, "receivedMapDragDistanceSourceRowKey", fallback: -1);
        // The target's received metadata counts as coming from sourceRow when either the note id
        // or the row key matches. Otherwise null, so data from another source is never read.
        bool matches = string.Equals(sourceNoteId, sourceRow.NoteId, StringComparison.OrdinalIgnoreCase)
            || sourceRowKey == sourceRow.RowKey;
        if (!matches)
            return null;

        decimal originalPartial = GetSafeDecimal(ext, "receivedMapDragDistanceOriginalPartial", fallback: -1m);
        return originalPartial >= 0m ? originalPartial : null;
    }

    /// <summary>
    /// True when the target holds both a non-negative original and adjusted partial, names a
    /// source, and that source still exists in _notes by id or row key.
    /// </summary>
    private bool HasMapDragDistanceFromPreviousMapMovedNote(NoteRow targetRow)
    {
        JsonObject? ext = targetRow.Json["reccePcEditor"] as JsonObject;
        if (ext == null)
            return false;

        decimal originalPartial = GetSafeDecimal(ext, "receivedMapDragDistanceOriginalPartial", fallback: -1m);
        decimal adjustedPartial = GetSafeDecimal(ext, "receivedMapDragDistanceAdjustedPartial", fallback: -1m);
        if (originalPartial < 0m || adjustedPartial < 0m)
            return false;

        string sourceNoteId = GetString(ext, "receivedMapDragDistanceSourceNoteId", "");
        int sourceRowKey = GetSafeInt(ext, "receivedMapDragDistanceSourceRowKey", fallback: -1);

        if (string.IsNullOrWhiteSpace(sourceNoteId) && sourceRowKey < 0)
            return false;

        return _notes.Any(n =>
            string.Equals(n.NoteId, sourceNoteId, StringComparison.OrdinalIgnoreCase)
            || n.RowKey == sourceRowKey);
    }

    /// <summary>
    /// Writes both halves of a pairing with partials floored at 0. The source gets the target's
    /// identity, and the target gets the source's identity, each with the same original and
    /// adjusted values.
    /// </summary>
    private void WriteMapDragDistanceMetadata(
        NoteRow sourceRow,
        NoteRow targetRow,
        decimal originalPartial,
        decimal adjustedPartial)
    {
        originalPartial = Math.Max(0m, originalPartial);
        adjustedPartial = Math.Max(0m, adjustedPartial);

        JsonObject sourceExt = GetOrCreateObject(sourceRow.Json, "reccePcEditor");
        sourceExt["mapDragDistanceTargetNoteId"] = targetRow.NoteId;
        sourceExt["mapDragDistanceTargetRowKey"] = targetRow.RowKey;
        sourceExt["mapDragDistanceTargetOriginalPartial"] = originalPartial;
        sourceExt["mapDragDistanceTargetAdjustedPartial"] = adjustedPartial;

        JsonObject targetExt = GetOrCreateObject(targetRow.Json, "reccePcEditor");
        targetExt["receivedMapDragDistanceSourceNoteId"] = sourceRow.NoteId;
        targetExt["receivedMapDragDistanceSourceRowKey"] = sourceRow.RowKey;
        targetExt["receivedMapDragDistanceOriginalPartial"] = originalPartial;
        targetExt["receivedMapDragDistanceAdjustedPartial"] = adjustedPartial;
    }

    /// <summary>
    /// Puts the target's partial back to its recorded original and drops all its received metadata,
    /// whatever its source. It then writes JSON, recomputes totals, marks notes dirty and logs.
    /// Nothing happens when there is no restore data or the target has been removed.
    /// </summary>
    private void RestoreMapDragDistanceAdjustment((NoteRow Target, decimal OriginalPartial)? restore)
    {
        if (restore == null)
            return;

        NoteRow targetRow = restore.Value.Target;
        if (!_notes.Contains(targetRow))
            return;

        targetRow.SetPartialDistanceInternal(restore.Value.OriginalPartial);
        ClearReceivedMapDragDistanceMetadata(targetRow, null);
        targetRow.WriteToJson();

        RecalculateTotals(showErrors: true);
        _session.MarkNotesDirty();
        RecceDiagnosticsService.LogNoteOperation(
            "map-drag-distance-restore",
            targetRow,
            "partial=" + restore.Value.OriginalPartial.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Clears a pairing from the source side. The target's received keys go only if they still
    /// point back at this source, so a link from another mover survives. The source's own four keys
    /// are always removed.
    /// </summary>
    private void ClearMapDragDistanceMetadataForSource(NoteRow sourceRow)
    {
        NoteRow? targetRow = FindMapDragDistanceTarget(sourceRow);
        if (targetRow != null)
        {
            ClearReceivedMapDragDistanceMetadata(targetRow, sourceRow);
        }

        JsonObject? sourceExt = sourceRow.Json["reccePcEditor"] as JsonObject;
        if (sourceExt == null)
            return;

        sourceExt.Remove("mapDragDistanceTargetNoteId");
        sourceExt.Remove("mapDragDistanceTargetRowKey");
        sourceExt.Remove("mapDragDistanceTargetOriginalPartial");
        sourceExt.Remove("mapDragDistanceTargetAdjustedPartial");
    }

    private void ClearReceivedMapDragDistanceMetadata(NoteRow targetRow, NoteRow? sourceRow)
    {
        JsonObject? ext = targetRow.Json["reccePcEditor"] as JsonObject;
        if (ext == null)
            return;

        // A null source means remove unconditionally. That is how a restore discards the data.
        if (sourceRow != null)
        {
            string sourceNoteId = GetString(ext, "receivedMapDragDistanceSourceNoteId", "");
            int sourceRowKey = GetSafeInt(ext, "receivedMapDragDistanceSourceRowKey", fallback: -1);
            bool matches = string.Equals(sourceNoteId, sourceRow.NoteId, StringComparison.OrdinalIgnoreCase)
                || sourceRowKey == sourceRow.RowKey;
            if (!matches)
                return;
        }

        ext.Remove("receivedMapDragDistanceSourceNoteId");
        ext.Remove("receivedMapDragDistanceSourceRowKey");
        ext.Remove("receivedMapDragDistanceOriginalPartial");
        ext.Remove("receivedMapDragDistanceAdjustedPartial");
    }

    /// <summary>
    /// Drops all eight pairing keys from one row, both the source and target roles. The rebuild
    /// relies on this before recomputing.
    /// </summary>
    private void ClearAllMapDragDistanceMetadata(NoteRow row)
    {
        JsonObject? ext = row.Json["reccePcEditor"] as JsonObject;
        if (ext == null)
            return;

        ext.Remove("mapDragDistanceTargetNoteId");
        ext.Remove("mapDragDistanceTargetRowKey");
        ext.Remove("mapDragDistanceTargetOriginalPartial");
        ext.Remove("mapDragDistanceTargetAdjustedPartial");
        ext.Remove("receivedMapDragDistanceSourceNoteId");
        ext.Remove("receivedMapDragDistanceSourceRowKey");
        ext.Remove("receivedMapDragDistanceOriginalPartial");
        ext.Remove("receivedMapDragDistanceAdjustedPartial");
    }

    /// <summary>
    /// Null-tolerant wrappers: a missing extension object or a missing property both give the
    /// fallback. Callers pass -1 as a "not present" marker.
    /// </summary>
    private static int GetSafeInt(JsonObject? obj, string propertyName, int fallback = 0)
        => obj == null ? fallback : GetInt(obj, propertyName, fallback);

    private static decimal GetSafeDecimal(JsonObject? obj, string propertyName, decimal fallback = 0m)
        => obj == null ? fallback : GetDecimal(obj, propertyName) ?? fallback;

    /// <summary>
    /// Haversine distance rounded to whole metres, midpoint away from zero, so 12.5 becomes 13. A
    /// NaN or infinite result is rejected, and meters stays 0 whenever false is returned.
    /// </summary>
    private static bool TryCalculateGpsDistanceMeters(NoteRow from, NoteRow to, out decimal meters)
    {
        meters = 0m;
        if (!TryGetGps(from, out double fromLat, out double fromLon) || !TryGetGps(to, out double toLat, out double toLon))
            return false;

        double rawMeters = HaversineMeters(fromLat, fromLon, toLat, toLon);
        if (double.IsNaN(rawMeters) || double.IsInfinity(rawMeters))
            return false;

        meters = Math.Max(0m, (decimal)Math.Round(rawMeters, MidpointRounding.AwayFromZero));
        return true;
    }

    /// <summary>
    /// Needs an open job and a selected classification. It builds a fresh notebook page on each
    /// open, passing the snapshot factory as a delegate and CloseNotebookPage as its close
    /// callback, then hides the main and event-structure layouts.
    /// </summary>
    private void OpenNotebook_Click(object sender, RoutedEventArgs e)
    {
        if (_currentClassification == null || _root == null)
        {
            MessageBox.Show(this, "Abra primeiro um trabalho Recce e seleccione uma classificativa.", "Caderno", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _notebookPage = new RecceNotebookEditorPage(
            this,
            CreateNotebookSourceSnapshot,
            _notebookSettings,
            CloseNotebookPage);
        NotebookPageHost.Content = _notebookPage;
        NotebookPageHost.Visibility = Visibility.Visible;
        EventStructurePageHost.Visibility = Visibility.Collapsed;
        MainLayoutGrid.Visibility = Visibility.Collapsed;
        // The overlay is shown separately from the main layout, so its pending auto-hide is
        // stopped and it is hidden explicitly while the notebook covers the window.
        _videoNoteOverlayHideTimer.Stop();
        HideVideoNoteOverlayUi();
        SetNotebookMenuState(true);
    }

    /// <summary>
    /// Restores the main layout and menus. The overlay is refreshed through BeginInvoke, so it runs
    /// after the dispatcher has processed the visibility change.
    /// </summary>
    private void CloseNotebookPage()
    {
        NotebookPageHost.Visibility = Visibility.Collapsed;
        NotebookPageHost.Content = null;
        _notebookPage = null;
        MainLayoutGrid.Visibility = Visibility.Visible;
        SetNotebookMenuState(false);
        Dispatcher.BeginInvoke(() => UpdateVideoNoteOverlay(GetSelectedNoteRow(), true));
    }

    /// <summary>
    /// Only the Edit and Tools header menus follow the notebook state. File, View, Help and the
    /// save items stay enabled either way.
    /// </summary>
    private void SetNotebookMenuState(bool active)
    {
        MainMenuButton.IsEnabled = true;
        FileHeaderMenuButton.IsEnabled = true;
        HelpHeaderMenuButton.IsEnabled = true;
        EditHeaderMenuButton.IsEnabled = !active;
        ViewHeaderMenuButton.IsEnabled = true;
        ToolsHeaderMenuButton.IsEnabled = !active;
        SaveFinalHeaderMenuItem.IsEnabled = true;
        SaveDraftHeaderMenuItem.IsEnabled = true;
        SaveAsHeaderMenuItem.IsEnabled = true;
    }
}
