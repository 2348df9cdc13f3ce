namespace GpxTool.Core;

/// <summary>What the inspector and the status bar say about a track or a selection of it.</summary>
public sealed record TrackFigures(
    int Points,
    double Distance,
    double Ascent,
    double Descent,
    double? MinElevation,
    double? MaxElevation,
    int PointsWithoutElevation);

/// <summary>The figures read off a track: its distances, climbs, nearest points and stacks.</summary>
public static class Figures
{
    /// <summary>The whole track's figures.</summary>
    public static TrackFigures Of(Track track, double climbThreshold) =>
        Of(track, Selection.Of(track), climbThreshold);

    /// <summary>
    /// The figures of the selected points: each run measured on its own and the runs added up,
    /// since the gap between two runs is no part of what was picked. Ascent and descent count a
    /// turn of the height only once it goes past the threshold, so that the jitter of a
    /// receiver's heights on the flat is not summed into a climb, while a climb once under way
    /// is counted whole.
    /// </summary>
    public static TrackFigures Of(Track track, Selection selection, double climbThreshold)
    {
        double distance = 0, ascent = 0, descent = 0;
        double? min = null, max = null;
        var without = 0;
        var clamped = selection.ClampedTo(track);
        foreach (var run in clamped.Runs)
        {
            // The height counted from, and which way the run is going once a change of height
            // has gone past the threshold: 1 up, -1 down, 0 not known yet. Going up, each new
            // height above the level counts, and a fall counts only once it goes past the
            // threshold - the other way round going down.
            double? level = null;
            var trend = 0;
            for (var i = run.Start; i <= run.End; i++)
            {
                var point = track[i];
                if (i > run.Start) distance += Geo.Distance(track[i - 1], point);
                if (point.Elevation is not { } height)
                {
                    without++;
                    continue;
                }
                min = Math.Min(min ?? height, height);
                max = Math.Max(max ?? height, height);
                if (level is not { } from)
                {
                    level = height;
                }
                else if (height > from && (trend > 0 || height - from > climbThreshold))
                {
                    ascent += height - from;
                    (level, trend) = (height, 1);
                }
                else if (height < from && (trend < 0 || from - height > climbThreshold))
                {
                    descent += from - height;
                    (level, trend) = (height, -1);
                }
            }
        }
        return new TrackFigures(clamped.Count, distance, ascent, descent, min, max, without);
    }

    /// <summary>How far along the track each point stands from its first, in metres.</summary>
    public static double[] Distances(Track track)
    {
        var along = new double[track.Count];
        for (var i = 1; i < along.Length; i++)
        {
            along[i] = along[i - 1] + Geo.Distance(track[i - 1], track[i]);
        }
        return along;
    }

    /// <summary>The point nearest a place on the ground, and how far it is; (-1, infinity) for
    /// a track without points.</summary>
    public static (int Index, double Distance) Nearest(Track track, double latitude, double longitude)
    {
        var probe = new TrackPoint(latitude, longitude);
        (int Index, double Distance) nearest = (-1, double.PositiveInfinity);
        for (var i = 0; i < track.Count; i++)
        {
            var distance = Geo.Distance(probe, track[i]);
            if (distance < nearest.Distance) nearest = (i, distance);
        }
        return nearest;
    }

    /// <summary>The point whose distance along the track is nearest <paramref name="metres"/>;
    /// -1 where there are no points.</summary>
    public static int NearestByDistance(double[] distances, double metres)
    {
        if (distances.Length == 0) return -1;
        var after = Array.BinarySearch(distances, metres);
        if (after >= 0) return after;
        after = ~after;
        if (after == 0) return 0;
        if (after == distances.Length) return distances.Length - 1;
        return metres - distances[after - 1] <= distances[after] - metres ? after - 1 : after;
    }

    /// <summary>The stacks of two points or more, as the map marks them - see
    /// <see cref="Selection.StackAt"/>.</summary>
    public static IReadOnlyList<Run> Stacks(Track track, double radius) =>
        [.. Selection.Stacks(track, radius).Where(s => s.Count > 1)];
}
