/*
 * Tests the notebook designer's geometry on boxes in page units: snapping to guides, pushing
 * neighbours when a box is dropped, moving loose boxes out of overlaps, and chaining a common gap.
 * Each result carries a success flag, and a failed result is expected to return the boxes where
 * they were.
 */
using RecceNotesPcViewerEditor;
using Xunit;
using static RecceNotesPcViewerEditor.RecceNotebookGraphicalEditingService;

namespace RecceNotesPcViewerEditor.Tests;

public class NotebookDesignerTests
{
    /// <summary>
    /// Every box sits at y 0.4 with height 0.2, and width 0.2 unless given, so only x and width
    /// vary.
    /// </summary>
    private static Box B(string key, double x, double width = .2) => new(key, x, .4, width, .2);

    [Fact]
    public void DraggingSnapsWithinTheThresholdOnly()
    {
        // 0.31 lies 0.01 from the 0.3 guide, and the result moves both values and sets both flags.
        // At 0.34 nothing moves, and with snapping off 0.31 stays too.
        Assert.Equal(new SnapResult(.3, .5, true, true), Snap(.31, .49, true, [.3]));
        Assert.Equal(new SnapResult(.34, .45, false, false), Snap(.34, .45, true, [.3]));
        Assert.Equal(new SnapResult(.31, .49, false, false), Snap(.31, .49, false, [.3]));

        // A's left edge at 0.41 is 0.01 from B's 0.4, so it snaps and reports a vertical guide
        // there; at 0.43 it stays put.
        var near = SnapBox(new Box("A", .41, .1, .1, .2), [new Box("B", .4, .6, .3, .2)], true);
        Assert.Equal(.4, near.Box.X, 9);
        Assert.Equal(.4, near.VerticalGuide!.Value, 9);
        Assert.Null(near.HorizontalGuide);
        var far = SnapBox(new Box("A", .43, .1, .1, .2), [new Box("B", .4, .6, .3, .2)], true);
        Assert.Equal(.43, far.Box.X, 9);
        Assert.Null(far.VerticalGuide);
    }

    [Fact]
    public void DropPushesNeighboursAlongTheDragOrIsUndone()
    {
        HashSet<string> moving = ["A"];
        Assert.True(Intersects(B("A", .1), [B("N", .25)]));

        // A spans 0.1 to 0.3 and N spans 0.25 to 0.45, and N is expected to land at 0.312, clear
        // of A's right edge. Without allowPush, or when a 0.7-wide N would cross the page edge,
        // the drop fails and N stays at 0.25.
        var pushed = ResolveDirectionalPush([B("A", .1), B("N", .25)], moving, .1, .02, allowPush: true);
        Assert.True(pushed.Success);
        Assert.Equal(.312, pushed.Boxes["N"].X, 9);

        var refused = ResolveDirectionalPush([B("A", .1), B("N", .25)], moving, .1, .02, allowPush: false);
        Assert.False(refused.Success);
        Assert.Equal(.25, refused.Boxes["N"].X, 9);

        var offPage = ResolveDirectionalPush([B("A", .1), B("N", .25, .7)], moving, .1, 0, allowPush: true);
        Assert.False(offPage.Success);
        Assert.Equal(.25, offPage.Boxes["N"].X, 9);
    }

    [Fact]
    public void OverlapsMoveTheLooseBoxToTheNearestFreePlace()
    {
        // N overlaps A (0.2 to 0.4 against 0.1 to 0.3) and only A is fixed, so N moves along its
        // row to 0.312. With both fixed nothing can move and the result fails.
        var resolved = ResolveOverlaps([B("A", .1), B("N", .2)], new HashSet<string> { "A" });
        Assert.True(resolved.Success);
        Assert.Equal(.312, resolved.Boxes["N"].X, 9);
        Assert.Equal(.4, resolved.Boxes["N"].Y, 9);
        Assert.Equal(.1, resolved.Boxes["A"].X, 9);

        var bothFixed = ResolveOverlaps([B("A", .1), B("N", .2)], new HashSet<string> { "A", "N" });
        Assert.False(bothFixed.Success);
        Assert.Equal(.2, bothFixed.Boxes["N"].X, 9);
    }

    [Fact]
    public void CommonGapChainsTheRelationsAndStaysOnThePage()
    {
        // B follows A and C follows B: with a 0.05 gap, B stays at 0.15, ends at 0.25, and C moves
        // to 0.3.
        RelativePlacement[] chain = [new("B", "A", 0), new("C", "B", 0)];
        var even = ApplyCommonRelativeGap([B("A", 0, .1), B("B", .15, .1), B("C", .4, .1)], chain, .05);
        Assert.True(even.Success);
        Assert.Equal(.3, even.Boxes["C"].X, 9);

        // A 0.9 gap after A's right edge at 0.6 would push B off the page, so B is expected to end
        // flush at 1.
        var capped = ApplyCommonRelativeGap([B("A", .5, .1), B("B", .7, .1)], [new("B", "A", 0)], .9);
        Assert.Equal(1, capped.Boxes["B"].Right, 9);

        // D covers 0.2 to 0.22, inside B's new place of 0.15 to 0.25, so the gap fails and B stays
        // at 0.3.
        var blocked = ApplyCommonRelativeGap([B("A", 0, .1), B("B", .3, .1), B("D", .2, .02)], [new("B", "A", 0)], .05);
        Assert.False(blocked.Success);
        Assert.Equal(.3, blocked.Boxes["B"].X, 9);

        // A ends at 0.95, leaving no room for a 0.1-wide B after a 0.05 gap, so B stays at 0.
        var offPage = ApplyCommonRelativeGap([B("A", .7, .25), B("B", 0, .1)], [new("B", "A", 0)], .05);
        Assert.False(offPage.Success);
        Assert.Equal(0, offPage.Boxes["B"].X, 9);
    }
}
