using System.Collections.Generic;

namespace GpxTool.Shell.ViewModels;

/// <summary>The same measurements the exchange format reports, kept to what the screen needs —
/// the bearing your plan is laid along belongs with the numbers that were already here, not in
/// a converter that happens to run over one.</summary>
internal static class RouteGeometry
{
    /// <summary>How far each point stands along the road from its first — cumulative, zero at
    /// the start. What lets a plan end anywhere on the road: the answer is the point whose
    /// number this is closest to.</summary>
    internal static double[] Along(IReadOnlyList<(double Lat, double Lon)> points)
    {
        // Index 0 stays zero. An empty list gives an empty array, which is why Length checks the
        // count before taking the last entry.
        var along = new double[points.Count];
        // Each entry adds one leg to the last, so legs of 3 m and 4 m give 0, 3, 7.
        for (var i = 1; i < points.Count; i++)
            along[i] = along[i - 1] + Metres(points[i - 1], points[i]);
        return along;
    }

    /// <summary>How long the road is — the answer is somewhere in 0..this, which is what makes
    /// "no road" and "went nowhere" two different sentences instead of one.</summary>
    internal static double Length(IReadOnlyList<(double Lat, double Lon)> points) =>
        points.Count >= 2 ? Along(points)[^1] : 0;

    /// <summary>The point nearest to where you clicked, searching forward from <paramref name="from"/> —
    /// a loop crosses itself and comes back, and a later pass is not where you were.</summary>
    internal static int Nearest(IReadOnlyList<(double Lat, double Lon)> route, (double Lat, double Lon) via, int from)
    {
        // Strict less-than keeps the earliest of equally near points, so a later pass never wins a
        // tie. If from is at or past the end, from itself comes back unchanged.
        var best = from;
        for (var i = from; i < route.Count; i++)
            if (Metres(route[i], via) < Metres(route[best], via)) best = i;
        return best;
    }

    internal static double Metres((double Lat, double Lon) a, (double Lat, double Lon) b) =>
        GpxTool.Core.Geo.Distance(new(a.Lat, a.Lon), new(b.Lat, b.Lon));
}
