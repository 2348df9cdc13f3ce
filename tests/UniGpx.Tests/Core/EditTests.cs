using GpxTool.Core;

namespace GpxTool.Tests.Core;

/// <summary>The edits of a track, and taking them back and making them again through the history.</summary>
public class EditTests
{
    private static string Shape(Track track) => string.Join(",", track.Points.Select(p => p.Longitude * 111_195.0 / 100).Select(m => $"{m:F0}"));

    [Fact]
    public void EachEditIsUndoneAndRedoneFromWhatItLeft()
    {
        var track = SelectionTests.Line(6);
        var history = new EditHistory();
        TrackPoint[] clipboard = [];

        history.Do("Cut", [track], () => clipboard = track.Cut(Selection.Between(1, 2)), null);
        Assert.Equal("0,3,4,5", Shape(track));
        history.Do("Paste", [track], () => track.Paste(3, clipboard), null);
        Assert.Equal("0,3,4,1,2,5", Shape(track));
        history.Do("Reverse", [track], () => track.Reverse(Selection.Between(1, 3)), null);
        Assert.Equal("0,1,4,3,2,5", Shape(track));
        history.Do("Trim", [track], () => track.Trim(Selection.Of([new Run(1, 2), new Run(4, 5)])), null);
        Assert.Equal("1,4,2,5", Shape(track));

        history.Undo();
        history.Undo();
        Assert.Equal("0,3,4,1,2,5", Shape(track));
        Assert.Equal("Reverse", history.RedoAction);
        history.Redo();
        Assert.Equal("0,1,4,3,2,5", Shape(track));
        history.Undo();
        history.Undo();
        history.Undo();
        Assert.Equal("0,1,2,3,4,5", Shape(track));
        Assert.False(history.CanUndo);

        // A new edit leaves nothing to redo.
        history.Do("Delete", [track], () => track.Delete(Selection.Of([new Run(0, 0), new Run(5, 5)])), null);
        Assert.Equal("1,2,3,4", Shape(track));
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void AnUndoPutsBackThePointsAndTheMarksItHeldUntouched()
    {
        var head = SelectionTests.Line(3);
        var tail = SelectionTests.Line(2, 50);
        var held = head[1];
        var mark = new VariantMark([Outing.MarkAt(head, 1, JunctionEnd.Start)]);
        var history = new EditHistory();

        history.Do("Join", [head, tail, head], () =>
        {
            head.Join(tail);
            head.Move(1, 1, 1);
            head.SetElevation(2, 900);
            head.Variant = mark;
            tail.ReplaceAll([]);
        }, null);
        Assert.Equal(5, head.Count);
        Assert.Equal((1d, 900d), (head[1].Latitude, head[2].Elevation!.Value));
        Assert.Equal((0d, 100d), (held.Latitude, held.Elevation!.Value));

        history.Undo();
        Assert.Same(held, head[1]);
        Assert.Equal((3, 2, 100d), (head.Count, tail.Count, head[2].Elevation!.Value));
        Assert.Null(head.Variant);
        history.Redo();
        Assert.Same(mark, head.Variant);
        Assert.Equal((5, 0), (head.Count, tail.Count));
    }

    [Fact]
    public void MarksAndOwnStepsWalkTheSameStack()
    {
        var history = new EditHistory();
        var solo = false;
        var files = 0;
        var visit = new object();

        history.Mark(visit, "Solo on a", () => solo = false, () => solo = true);
        Assert.True(solo && history.UndoIsMark && ReferenceEquals(visit, history.UndoToken));
        Assert.True(history.DropLast(visit));
        Assert.False(history.CanUndo);

        history.Mark(visit, "Solo on a", () => solo = false, () => solo = true);
        history.Do("Split", () => files--, () => files++, tag: "a.gpx");
        Assert.Equal(1, files);
        Assert.Equal(("Split", "a.gpx", false), (history.UndoAction, history.UndoTag, history.UndoIsMark));
        Assert.False(history.DropLast(visit));
        Assert.True(history.Holds(visit));

        // The first click of a double-click is taken back as if never made.
        Assert.True(history.Forget());
        Assert.Equal(0, files);
        Assert.False(history.CanRedo);

        history.Undo();
        Assert.False(solo);
        Assert.False(history.Holds(visit));
        history.Redo();
        Assert.True(solo);
        Assert.False(new EditHistory().Forget());
    }

    [Fact]
    public void HandlesAreThePointsTheRouterDidNotLay()
    {
        var track = new Track(null, Enumerable.Range(0, 6).Select(i => new TrackPoint(0, i) { Routed = i is 1 or 2 or 5 }));

        Assert.Equal((3, 3, -1), (track.NextHandle(1), track.NextHandle(3), track.NextHandle(5)));
        Assert.Equal((0, 3, 4), (track.PreviousHandle(2), track.PreviousHandle(3), track.PreviousHandle(9)));
        Assert.Equal(-1, new Track(null, [new TrackPoint(0, 0) { Routed = true }]).PreviousHandle(0));
    }
}
