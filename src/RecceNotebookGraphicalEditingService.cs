/*
 * Geometry helpers for an editing stage where every position is a normalized 0..1 page coordinate.
 * Points snap to guide lines, and boxes snap to the edges and centres of nearby boxes or to
 * horizontal page lines. The layout operations (common gap, directional push and overlap
 * resolution) each clamp the input boxes into a case-insensitive dictionary and work on a copy.
 * They return either the complete new layout or the clamped original, so a caller never sees a
 * half-applied change. Every collision test goes through Overlaps with a clearance band, and
 * FindCollision scans pairs in key order so results do not depend on input order.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace RecceNotesPcViewerEditor;

internal static class RecceNotebookGraphicalEditingService
{
    /// <summary>
    /// Each axis snaps independently to its nearest guide within the threshold, which is capped at
    /// 0.25. With the default horizontal guides 0, 0.5 and 1, y=0.48 is 0.02 from 0.5, which is
    /// within 0.025, so it returns y=0.5 with SnappedY true. When disabled, the clamped point comes
    /// back with both flags false.
    /// </summary>
    internal static SnapResult Snap(double x, double y, bool enabled, IEnumerable<double>? verticalGuides = null, IEnumerable<double>? horizontalGuides = null, double threshold = 0.025)
    {
        // Keep the editing stage inside normalized coordinates.
        x = Math.Clamp(x, 0, 1);
        y = Math.Clamp(y, 0, 1);
        if (!enabled) return new(x, y, false, false);
        threshold = Math.Clamp(threshold, 0, 0.25);
        var xGuides = (verticalGuides ?? []).ToArray();
        var yGuides = (horizontalGuides ?? [0d, 0.5d, 1d]).ToArray();
        var snappedX = Nearest(x, xGuides, threshold, out var resolvedX);
        var snappedY = Nearest(y, yGuides, threshold, out var resolvedY);
        return new(snappedX ? resolvedX : x, snappedY ? resolvedY : y, snappedX, snappedY);
    }

    /// <summary>
    /// The factor is floored at .05 and the result is kept in [.1, 1]. For example, .8 × 1.5 = 1.2
    /// becomes 1, and .2 × .01 uses factor .05 to give .01, which becomes .1.
    /// </summary>
    internal static double Scale(double currentPercent, double factor) => Math.Clamp(currentPercent * Math.Max(.05, factor), .1, 1);

    internal static double CommonScaleTarget(double primaryPercent, double factor) =>
        Scale(primaryPercent, factor);

    /// <summary>
    /// Puts each relation's box to the right of its reference box, leaving one shared gap for every
    /// relation, and leaves Y unchanged.
    /// </summary>
    internal static LayoutResult ApplyCommonRelativeGap(
        IEnumerable<Box> source,
        IEnumerable<RelativePlacement> relations,
        double requestedGap,
        double clearance = .012)
    {
        clearance = Math.Clamp(clearance, 0, .1);
        // ToDictionary throws on keys that differ only by case, and each box is clamped onto the
        // page as it is inserted.
        var original = source.ToDictionary(item => item.Key, Clamp, StringComparer.OrdinalIgnoreCase);
        // Relations naming an unknown box are dropped, and if none remain the call fails with the
        // clamped original.
        var active = relations.Where(item => original.ContainsKey(item.Key) && original.ContainsKey(item.ReferenceKey)).ToList();
        if (active.Count == 0) return new(false, original);
        // A common gap cannot exceed what every member can support at the current clearance.
        var maximum = active.Min(item =>
        {
            var moving = original[item.Key];
            var reference = original[item.ReferenceKey];
            // Room left on the right after the reference, for example 1 − .6 − .3 = .1. Flooring
            // at the clearance keeps minimum ≤ maximum for Math.Clamp, which throws otherwise.
            return Math.Max(clearance, 1 - reference.Right - moving.Width);
        });
        var gap = Math.Clamp(requestedGap, clearance, maximum);
        var boxes = new Dictionary<string, Box>(original, StringComparer.OrdinalIgnoreCase);
        // Reads from boxes rather than original, so in a chain a reference moved by an earlier
        // relation is used at its new position.
        foreach (var relation in active)
        {
            var reference = boxes[relation.ReferenceKey];
            var moving = boxes[relation.Key];
            boxes[relation.Key] = moving with { X = reference.Right + gap };
        }

        // Validation runs only after all moves, because a box checked early could still be hit by
        // a later move.
        foreach (var relation in active)
        {
            var moving = boxes[relation.Key];
            // The clearance floor on the gap can push a box past the page edge; that layout is
            // refused like an overlap.
            if (moving.Right > 1 + 1e-9) return new(false, original);
            if (boxes.Values.Any(other =>
                !other.Key.Equals(moving.Key, StringComparison.OrdinalIgnoreCase) &&
                !other.Key.Equals(relation.ReferenceKey, StringComparison.OrdinalIgnoreCase) &&
                Overlaps(moving, other, clearance)))
                return new(false, original);
        }

        return new(true, boxes);
    }

    internal static LayoutResult ResolveDirectionalPush(
        IEnumerable<Box> source,
        IReadOnlySet<string> movingKeys,
        double deltaX,
        double deltaY,
        bool allowPush,
        double clearance = .012)
    {
        clearance = Math.Clamp(clearance, 0, .1);
        var original = source.ToDictionary(item => item.Key, Clamp, StringComparer.OrdinalIgnoreCase);
        var boxes = new Dictionary<string, Box>(original, StringComparer.OrdinalIgnoreCase);
        if (movingKeys.Count == 0) return new(true, boxes);

        // In this branch the boxes are judged exactly as supplied, which are assumed to already
        // include the dragged positions.
        if (!allowPush)
        {
            // Ordinary drag keeps the commit atomic: either the requested graph is already valid or nothing changes.
            return FindCollision(boxes.Values, clearance) is null ? new(true, boxes) : new(false, original);
        }

        // The dominant drag axis decides the push direction.
        var horizontal = Math.Abs(deltaX) >= Math.Abs(deltaY);
        var push = horizontal ? deltaX >= 0 : deltaY >= 0;
        // The sorted queue gives a deterministic processing order, and queued makes sure each box
        // is enqueued at most once, even if it is pushed again later.
        var queue = new Queue<string>(movingKeys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase));
        var queued = new HashSet<string>(movingKeys, StringComparer.OrdinalIgnoreCase);
        var steps = 0;
        // Caps processing at 256 dequeues. The counter also rises on the failing check, and
        // reaching 256 makes the check below fail even when the queue has emptied.
        while (queue.Count > 0 && steps++ < 256)
        {
            var mover = boxes[queue.Dequeue()];
            foreach (var other in boxes.Values
                         .Where(other => !other.Key.Equals(mover.Key, StringComparison.OrdinalIgnoreCase) && Overlaps(mover, other, clearance))
                         .OrderBy(candidate => horizontal ? candidate.X : candidate.Y)
                         .ToList())
            {
                // A selected box colliding with another selected box cannot be pushed, so the
                // whole drag is refused.
                if (movingKeys.Contains(other.Key)) return new(false, original);
                // The box is placed just past the mover plus the clearance. For example, a mover
                // with X=.2 and width .3 pushes right to X=.512.
                Box pushed = horizontal
                    ? other with { X = push ? mover.Right + clearance : mover.X - other.Width - clearance }
                    : other with { Y = push ? mover.Bottom + clearance : mover.Y - other.Height - clearance };
                // A pushed box is never clamped, and pushing it off the page cancels the drag.
                if (pushed.X < 0 || pushed.Y < 0 || pushed.Right > 1 || pushed.Bottom > 1) return new(false, original);
                boxes[other.Key] = pushed;
                if (queued.Add(other.Key)) queue.Enqueue(other.Key);
            }
        }

        // Pushes are only along one axis and only against movers, so a full collision scan
        // confirms the final layout.
        if (steps < 256 && FindCollision(boxes.Values, clearance) is null) return new(true, boxes);
        return new(false, original);
    }

    /// <summary>
    /// Clamps the candidate, then considers only other boxes whose centres lie within .4
    /// horizontally and .65 vertically.
    /// </summary>
    internal static BoxSnapResult SnapBox(
        Box candidate,
        IEnumerable<Box> others,
        bool enabled,
        double threshold = .018)
    {
        candidate = Clamp(candidate);
        if (!enabled) return new(candidate, null, null);
        threshold = Math.Clamp(threshold, 0, .1);

        var comparisons = others
            .Where(other =>
                !other.Key.Equals(candidate.Key, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs(other.CenterX - candidate.CenterX) <= .4 &&
                Math.Abs(other.CenterY - candidate.CenterY) <= .65)
            .ToList();

        var xGuides    = new List<(double Distance, double X, double Guide)>();
        // Pairs are matched by index only, left to left, centre to centre and right to right. For
        // example, X=.30 against another box at X=.31 gives delta .01, which is within .018.
        var edgeXPairs = new[] { candidate.X, candidate.CenterX, candidate.Right };
        foreach (var other in comparisons)
        {
            var xTargets = new[] { other.X, other.CenterX, other.Right };
            for (var i = 0; i < edgeXPairs.Length; i++)
            {
                var delta = xTargets[i] - edgeXPairs[i];
                if (Math.Abs(delta) <= threshold)
                    xGuides.Add((Math.Abs(delta),
                                 Math.Clamp(candidate.X + delta, 0, 1 - candidate.Width),
                                 xTargets[i]));
            }
        }

        var yGuides = new List<(double Distance, double Y, double Guide)>();
        var edgeYMatches = new[] { candidate.Y, candidate.CenterY, candidate.Bottom };

        // Page lines pair the top with 0, the centre with .5 and the bottom with 1, and are
        // checked before neighbouring boxes.
        var wallYTargets = new[] { 0d, .5d, 1d };
        for (var i = 0; i < edgeYMatches.Length; i++)
        {
            var delta = wallYTargets[i] - edgeYMatches[i];
            if (Math.Abs(delta) <= threshold)
                yGuides.Add((Math.Abs(delta),
                             Math.Clamp(candidate.Y + delta, 0, 1 - candidate.Height),
                             wallYTargets[i]));
        }

        foreach (var other in comparisons)
        {
            var yTargets = new[] { other.Y, other.CenterY, other.Bottom };
            for (var i = 0; i < edgeYMatches.Length; i++)
            {
                var delta = yTargets[i] - edgeYMatches[i];
                if (Math.Abs(delta) <= threshold)
                    yGuides.Add((Math.Abs(delta),
                                 Math.Clamp(candidate.Y + delta, 0, 1 - candidate.Height),
                                 yTargets[i]));
            }
        }

        double? snappedX = null, snappedY = null;
        // OrderBy is stable, so on equal distance the guide found first wins. The returned guide
        // is the target coordinate, not the box's new X.
        if (xGuides.Count > 0) { var best = xGuides.OrderBy(v => v.Distance).First(); candidate = candidate with { X = best.X }; snappedX = best.Guide; }
        if (yGuides.Count > 0) { var best = yGuides.OrderBy(v => v.Distance).First(); candidate = candidate with { Y = best.Y }; snappedY = best.Guide; }
        return new(Clamp(candidate), snappedX, snappedY);
    }

    /// <summary>
    /// Each of at most 128 rounds fixes the first colliding pair in key order, so a layout still
    /// colliding after 128 rounds fails.
    /// </summary>
    internal static LayoutResult ResolveOverlaps(
        IEnumerable<Box> source,
        IReadOnlySet<string> fixedKeys,
        double clearance = .012)
    {
        // ResolveOverlaps pushes the non-fixed member of each colliding pair;
        // when both are fixed, it backs off to the original layout.
        clearance = Math.Clamp(clearance, 0, .1);
        var original = source.ToDictionary(item => item.Key, Clamp, StringComparer.OrdinalIgnoreCase);
        var boxes = new Dictionary<string, Box>(original, StringComparer.OrdinalIgnoreCase);
        for (var step = 0; step < 128; step++)
        {
            var pair = FindCollision(boxes.Values, clearance);
            if (pair is null) return new(true, boxes);
            var (first, second) = pair.Value;
            var firstFixed = fixedKeys.Contains(first.Key);
            var secondFixed = fixedKeys.Contains(second.Key);
            if (firstFixed && secondFixed) return new(false, original);
            // When neither box is fixed, the later-keyed box of the pair moves.
            var blocker = firstFixed ? first : secondFixed ? second : first;
            var moving = firstFixed ? second : secondFixed ? first : second;
            // Candidates only avoid fixed boxes, since a collision with a non-fixed box is left
            // for a later round.
            var candidates = CandidatePositions(moving, blocker, clearance)
                .Where(candidate => !fixedKeys
                    .Where(key => !key.Equals(blocker.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(key => boxes.GetValueOrDefault(key))
                    .Where(item => item is not null)
                    .Any(other => Overlaps(candidate, other!, clearance)))
                .OrderBy(candidate => DistanceSquared(candidate, original[moving.Key]))
                .ToList();
            if (candidates.Count == 0) return new(false, original);
            boxes[moving.Key] = candidates[0];
        }

        return new(false, original);
    }

    /// <summary>
    /// Unlike the private Overlaps, this clamps the clearance only from below and skips boxes
    /// sharing the candidate's key.
    /// </summary>
    internal static bool Intersects(Box candidate, IEnumerable<Box> others, double clearance = .008)
    {
        clearance = Math.Max(0, clearance);
        // The half-open comparison treats the clearance band as occupied space.
        return others.Any(other =>
            !candidate.Key.Equals(other.Key, StringComparison.OrdinalIgnoreCase) &&
            candidate.X < other.Right + clearance && candidate.Right + clearance > other.X &&
            candidate.Y < other.Bottom + clearance && candidate.Bottom + clearance > other.Y);
    }

    /// <summary>
    /// Selects items wholly inside the window, with edges inclusive, and keeps the input order.
    /// </summary>
    internal static IReadOnlyList<string> SelectWindow(Box window, IEnumerable<Box> items) =>
        items.Where(item => item.X >= window.X && item.Y >= window.Y && item.Right <= window.Right && item.Bottom <= window.Bottom)
             .Select(item => item.Key).ToList();
    /// <summary>
    /// Size is fixed first so the position range is valid. For example, X=.9 with width .3 becomes
    /// X=.7.
    /// </summary>
    private static Box Clamp(Box box)
    {
        var width  = Math.Clamp(box.Width, .001, 1);
        var height = Math.Clamp(box.Height, .001, 1);
        return box with
        {
            X = Math.Clamp(box.X, 0, 1 - width),
            Y = Math.Clamp(box.Y, 0, 1 - height),
            Width = width,
            Height = height
        };
    }

    private static (Box First, Box Second)? FindCollision(IEnumerable<Box> source, double clearance)
    {
        // Key order makes the reported pair deterministic, and the scan checks every pair.
        var boxes = source.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase).ToList();
        for (var first = 0; first < boxes.Count; first++)
        for (var second = first + 1; second < boxes.Count; second++)
            if (Overlaps(boxes[first], boxes[second], clearance))
                return (boxes[first], boxes[second]);
        return null;
    }

    /// <summary>
    /// Strict comparisons mean boxes exactly one clearance apart do not overlap, and a zero
    /// clearance lets edges touch.
    /// </summary>
    private static bool Overlaps(Box first, Box second, double clearance) =>
        first.X < second.Right + clearance && first.Right + clearance > second.X &&
        first.Y < second.Bottom + clearance && first.Bottom + clearance > second.Y;

    /// <summary>
    /// Tries right, left, below and above the blocker in that order, yielding only positions fully
    /// on the page.
    /// </summary>
    private static IEnumerable<Box> CandidatePositions(Box moving, Box blocker, double clearance)
    {
        var candidates = new[]
        {
            moving with { X = blocker.Right + clearance },
            moving with { X = blocker.X - moving.Width - clearance },
            moving with { Y = blocker.Bottom + clearance },
            moving with { Y = blocker.Y - moving.Height - clearance }
        };
        foreach (var candidate in candidates)
            if (candidate.X >= 0 && candidate.Y >= 0 && candidate.Right <= 1 && candidate.Bottom <= 1)
                yield return candidate;
    }

    /// <summary>
    /// Compares only top-left corners, and skips the square root because only the ordering matters.
    /// </summary>
    private static double DistanceSquared(Box first, Box second) =>
        Math.Pow(first.X - second.X, 2) + Math.Pow(first.Y - second.Y, 2);

    private static bool Nearest(double value, IReadOnlyList<double> guides, double threshold, out double snapped)
    {
        // On a miss the value is returned unchanged, and among equally near guides the first in
        // the list wins.
        snapped = value;
        if (guides.Count == 0) return false;
        // Nearest wins and only that target is considered, avoiding a second jump toward a farther guide.
        var nearest = guides.OrderBy(guide => Math.Abs(guide - value)).First();
        if (Math.Abs(nearest - value) > threshold) return false;
        snapped = Math.Clamp(nearest, 0, 1);
        return true;
    }

    /// <summary>
    /// Positions and sizes are normalized page fractions, with Y growing downward since Bottom is Y
    /// + Height.
    /// </summary>
    internal sealed record Box(string Key, double X, double Y, double Width, double Height)
    {
        internal double Right => X + Width; internal double Bottom => Y + Height;
        internal double CenterX => X + Width / 2; internal double CenterY => Y + Height / 2;
    }
    internal sealed record SnapResult(double X, double Y, bool SnappedX, bool SnappedY);
    internal sealed record BoxSnapResult(Box Box, double? VerticalGuide, double? HorizontalGuide);
    /// <summary>
    /// When Success is false, Boxes holds the clamped input layout.
    /// </summary>
    internal sealed record LayoutResult(bool Success, IReadOnlyDictionary<string, Box> Boxes);
    /// <summary>
    /// ApplyCommonRelativeGap does not read Gap and uses its requestedGap argument instead.
    /// </summary>
    internal sealed record RelativePlacement(string Key, string ReferenceKey, double Gap);
}
