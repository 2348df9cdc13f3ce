// Stands in for Mapsui's extensions: Mapsui is not served by any registry here.
namespace Mapsui.Extensions;

public static class PointExtensions
{
    /// <summary>A projected pair, as <see cref="Projections.SphericalMercator.FromLonLat"/> gives it, as a map point.</summary>
    public static MPoint ToMPoint(this (double x, double y) point) => new(point.x, point.y);
}
