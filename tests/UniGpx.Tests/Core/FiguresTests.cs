using GpxTool.Core;

namespace GpxTool.Tests.Core;

/// <summary>The figures the inspector, the status bar and the profile read off a track.</summary>
public class FiguresTests
{
    private static Track Climb(params double?[] heights) =>
        new(null, heights.Select((h, i) => new TrackPoint(0, i * 100 / 111_195.0, h)));

    [Fact]
    public void AscentAndDescentCountOnlyPastTheThreshold()
    {
        // Jitter of a few metres on the flat, then a real climb and a drop.
        var track = Climb(100, 103, 99, 102, 100, 120, 140, null, 150, 110);

        var figures = Figures.Of(track, 10);
        Assert.Equal(50, figures.Ascent, 6);
        Assert.Equal(40, figures.Descent, 6);
        Assert.Equal((99d, 150d), (figures.MinElevation!.Value, figures.MaxElevation!.Value));
        Assert.Equal((10, 1), (figures.Points, figures.PointsWithoutElevation));
        Assert.Equal(900, figures.Distance, 0);

        var raw = Figures.Of(track, 0);
        Assert.Equal(3 + 3 + 20 + 20 + 10, raw.Ascent, 6);

        // A gapped selection measures each run on its own.
        var picked = Figures.Of(track, Selection.Of([new Run(0, 1), new Run(5, 6), new Run(12, 14)]), 10);
        Assert.Equal((4, 200d, 20d), (picked.Points, Math.Round(picked.Distance), picked.Ascent));
        Assert.Null(Figures.Of(Climb(null, null), 10).MinElevation);
    }

    [Fact]
    public void DistancesAndNearestPoints()
    {
        Assert.Equal(111_195, Geo.Distance(new TrackPoint(0, 0), new TrackPoint(1, 0)), 0);

        var track = Climb(1, 2, 3, 4);
        var along = Figures.Distances(track);
        Assert.Equal([0, 100, 200, 300], along.Select(d => Math.Round(d)));
        Assert.Equal((0, 1, 1, 3), (Figures.NearestByDistance(along, -5), Figures.NearestByDistance(along, 149),
                                    Figures.NearestByDistance(along, 100), Figures.NearestByDistance(along, 1e6)));
        Assert.Equal(-1, Figures.NearestByDistance([], 5));

        var (index, metres) = Figures.Nearest(track, 0.0001, 210 / 111_195.0);
        Assert.Equal((2, 15d), (index, Math.Round(metres)));
        Assert.Equal(-1, Figures.Nearest(new Track(null, []), 0, 0).Index);
    }
}
