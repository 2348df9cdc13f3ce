namespace GpxTool.Core;

/// <summary>Measurements on the ground.</summary>
public static class Geo
{
    /// <summary>The earth's mean radius, in metres.</summary>
    internal const double EarthRadius = 6_371_008.8;

    /// <summary>
    /// The great-circle distance between two points, in metres - along the ground, heights left
    /// out, as every distance the program shows is measured.
    /// </summary>
    public static double Distance(TrackPoint a, TrackPoint b)
    {
        var from = Radians(a.Latitude);
        var to = Radians(b.Latitude);
        var across = Math.Sin((to - from) / 2);
        var along = Math.Sin(Radians(b.Longitude - a.Longitude) / 2);
        var h = across * across + Math.Cos(from) * Math.Cos(to) * along * along;
        return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    private static double Radians(double degrees) => degrees * Math.PI / 180;
}
