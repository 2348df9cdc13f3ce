// Stands in for Mapsui's projections: Mapsui is not served by any registry here.
namespace Mapsui.Projections;

/// <summary>Web Mercator (EPSG:3857), the plane every map tile is cut in: degrees to metres and back.</summary>
public static class SphericalMercator
{
    private const double Radius = 6378137;

    public static (double x, double y) FromLonLat(double lon, double lat)
    {
        var x = lon * Math.PI / 180 * Radius;
        var y = Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) * Radius;
        return (x, y);
    }

    public static (double lon, double lat) ToLonLat(double x, double y)
    {
        var lon = x / Radius * 180 / Math.PI;
        var lat = (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI;
        return (lon, lat);
    }
}
