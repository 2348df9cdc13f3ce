using GpxTool.Core;

namespace GpxTool.Providers.Elevation;

/// <summary>
/// What re-resolving a track's heights would do, held until the user applies it or walks away:
/// the track's points in index order, those that took a height carrying it; how many did and how
/// many stood outside every source; which sources answered, and how often; and the climb of the
/// acting points before and after.
/// </summary>
public sealed record ElevationChange(IReadOnlyList<TrackPoint> Points, int Resolved, int Unresolved,
    IReadOnlyDictionary<string, int> Sources, TrackFigures Before, TrackFigures After);

/// <summary>
/// The heights of the declared DEMs, asked in their order: the first that covers a point gives
/// its height, so a finer DEM declared first wins over a coarser one after it.
/// </summary>
public sealed class ElevationResolver(IReadOnlyList<DemSource> sources)
{
    /// <summary>The height at a place, or <c>null</c> outside every source.</summary>
    public double? At(double latitude, double longitude) => Answer(latitude, longitude).Height;

    /// <summary>What the sources would make of the selected points (the whole track without a
    /// selection). The track is not touched: the answer is what <see cref="Apply"/> writes.</summary>
    public ElevationChange Preview(Track track, Selection? selection, double threshold)
    {
        var acting = (selection ?? Selection.Of(track)).ClampedTo(track);
        var points = track.Points.ToArray();
        var answered = new Dictionary<string, int>();
        var unresolved = 0;
        foreach (var i in acting.Indices)
        {
            var p = points[i];
            if (Answer(p.Latitude, p.Longitude) is not ({ } height, { } source))
            {
                unresolved++;
                continue;
            }
            points[i] = new TrackPoint(p.Latitude, p.Longitude, height, p.Time, p.Satellites, p.Routed);
            answered[source] = answered.GetValueOrDefault(source) + 1;
        }
        return new ElevationChange(points, acting.Count - unresolved, unresolved, answered,
            Figures.Of(track, acting, threshold), Figures.Of(new Track(track.Name, points), acting, threshold));
    }

    /// <summary>Writes a preview's heights into the track. The points that took a height are the
    /// ones the preview made anew; the others are still the track's own and are left alone.</summary>
    public static void Apply(Track track, ElevationChange change)
    {
        for (var i = 0; i < Math.Min(track.Count, change.Points.Count); i++)
        {
            if (!ReferenceEquals(change.Points[i], track[i]) && change.Points[i].Elevation is { } height)
                track.SetElevation(i, height);
        }
    }

    private (double? Height, string? Source) Answer(double latitude, double longitude)
    {
        foreach (var source in sources)
        {
            if (source.At(latitude, longitude) is { } height) return (height, source.Name);
        }
        return (null, null);
    }
}
