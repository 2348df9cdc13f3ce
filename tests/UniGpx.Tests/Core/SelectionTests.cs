using GpxTool.Core;

namespace GpxTool.Tests.Core;

/// <summary>The selection arithmetic every command that acts on points goes through.</summary>
public class SelectionTests
{
    /// <summary>A track along the equator, one point every <paramref name="metres"/>.</summary>
    internal static Track Line(int points, double metres = 100) =>
        new("line", Enumerable.Range(0, points).Select(i => new TrackPoint(0, i * metres / 111_195.0, 100)));

    [Fact]
    public void RunsAreSortedMergedAndClampedToWhatAnEditLeft()
    {
        // The runs arrive out of order, touching and one reversed (12, 10). The selection must
        // come out sorted, with touching runs merged: 2-3 and 4-4 join as 2-4, and 8-9 and 10-12
        // join as 8-12.
        var selection = Selection.Of([new Run(8, 9), new Run(2, 3), new Run(4, 4), new Run(12, 10)]);

        Assert.Equal([new Run(2, 4), new Run(8, 12)], selection.Runs);
        // Runs count both ends: 3 points in 2-4 and 5 in 8-12 make 8.
        Assert.Equal(8, selection.Count);
        Assert.Equal((2, 12), (selection.Start, selection.End));
        Assert.False(selection.IsContiguous);
        Assert.True(selection.Contains(11) && !selection.Contains(6));
        Assert.Equal("2-4, 8-12", selection.ToString());
        // Between takes its ends in either order, and overlapping runs merge, so both sides are
        // the single run 2-4.
        Assert.Equal(Selection.Between(4, 2), Selection.Of([new Run(2, 3), new Run(3, 4)]));

        // A 10-point line ends at index 9, so 8-12 is cut to 8-9, and a run lying wholly past the
        // end disappears.
        var clamped = selection.ClampedTo(Line(10));
        Assert.Equal([new Run(2, 4), new Run(8, 9)], clamped.Runs);
        Assert.True(Selection.At(5).ClampedTo(Line(5)).IsEmpty);
        // An empty selection reports -1 for both ends, not 0.
        Assert.Equal((-1, -1), (Selection.Empty.Start, Selection.Empty.End));
        Assert.Equal([0, 1, 2], Selection.Of(Line(3)).Indices);
    }

    [Fact]
    public void ExtendingReachesFromTheNearestPickedPointAndKeepsTheOtherRuns()
    {
        var selection = Selection.Of([new Run(2, 3), new Run(10, 11)]);

        // Only the run nearest the target grows: 15 stretches 10-11, while 5 and 0 stretch 2-3.
        // The other run is kept as it was.
        Assert.Equal([new Run(2, 3), new Run(10, 15)], selection.ExtendedTo(15).Runs);
        Assert.Equal([new Run(2, 5), new Run(10, 11)], selection.ExtendedTo(5).Runs);
        Assert.Equal([new Run(0, 3), new Run(10, 11)], selection.ExtendedTo(0).Runs);
        // With nothing picked, extending selects just the target point.
        Assert.Equal(Selection.At(4), Selection.Empty.ExtendedTo(4));
    }

    [Fact]
    public void AStackIsTheJitterAtAStopAndEachOfItsPointsGivesTheSameStack()
    {
        // Walking, three fixes within a couple of metres while standing still, walking on.
        double[] east = [0, 100, 200, 201, 202.5, 201.5, 300, 400];
        // Dividing metres by 111,195 turns them into degrees along the equator, so 100 m is about
        // 0.0009°.
        var track = new Track(null, east.Select(m => new TrackPoint(0, m / 111_195.0)));

        // The points at 200, 201, 202.5 and 201.5 m lie within 5 m of each other, giving indices
        // 2-5.
        var stack = Selection.StackAt(track, 4, radius: 5);
        Assert.Equal(Selection.Between(2, 5), stack);
        // Every member yields the same stack, so the result does not depend on which of its points
        // was picked.
        Assert.All(stack.Indices, i => Assert.Equal(stack, Selection.StackAt(track, i, 5)));
        Assert.Equal(Selection.At(6), Selection.StackAt(track, 6, 5));
        Assert.Equal(Selection.At(3), Selection.StackAt(track, 3, radius: 0));
        // Index 8 is one past the last of the eight points.
        Assert.True(Selection.StackAt(track, 8, 5).IsEmpty);

        Assert.Equal([new Run(2, 5)], Figures.Stacks(track, 5));
        // No two neighbours are within half a metre, so there is no stack. A lone point never
        // counts as a stack.
        Assert.Empty(Figures.Stacks(track, 0.5));
    }
}
