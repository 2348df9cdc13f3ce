// Stands in for a BRouter server's web API (GET /brouter?lonlats=...&profile=...&format=geojson).
// There is no road data to be had here, so the route it answers is the straight legs between the
// points asked, with a point every 25 m or so, as a road would have them.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;

namespace RoutingStandIn;

/// <summary>The server on 127.0.0.1 at a port, answering until disposed.</summary>
public sealed class RouteServer : IDisposable
{
    /// <summary>How far apart the route's points are, at most, in metres.</summary>
    private const double Spacing = 25;

    private readonly HttpListener _listener = new();

    public RouteServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            var (status, body) = context.Request.Url?.AbsolutePath == "/brouter"
                ? Answer(context.Request.QueryString)
                : (404, "not found");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/vnd.geo+json" : "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>The GeoJSON of the route, or a 400 and why in plain text, as BRouter words it.</summary>
    private static (int Status, string Body) Answer(NameValueCollection query)
    {
        if (query["lonlats"] is not { Length: > 0 } lonlats) return (400, "lonlats parameter not set");
        if (query["profile"] is not { Length: > 0 }) return (400, "profile parameter not set");

        var points = new List<(double Lon, double Lat)>();
        foreach (var pair in lonlats.Split('|'))
        {
            var parts = pair.Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                || Math.Abs(lon) > 180 || Math.Abs(lat) > 90)
            {
                return (400, "lonlats parameter is invalid: " + pair);
            }
            points.Add((lon, lat));
        }
        if (points.Count < 2) return (400, "we need two lat/lon points at least!");

        var route = new List<(double Lon, double Lat)> { points[0] };
        double length = 0;
        for (var i = 1; i < points.Count; i++)
        {
            var (from, to) = (points[i - 1], points[i]);
            var metres = Metres(from, to);
            length += metres;
            var steps = Math.Max(1, (int)Math.Ceiling(metres / Spacing));
            for (var k = 1; k <= steps; k++)
            {
                route.Add((from.Lon + (to.Lon - from.Lon) * k / steps, from.Lat + (to.Lat - from.Lat) * k / steps));
            }
        }

        var coordinates = string.Join(',', route.Select(p => string.Create(CultureInfo.InvariantCulture, $"[{p.Lon:0.######},{p.Lat:0.######}]")));
        return (200, "{\"type\":\"FeatureCollection\",\"features\":[{\"type\":\"Feature\",\"properties\":{"
            + $"\"creator\":\"BRouter stand-in\",\"track-length\":\"{length:0}\""
            + "},\"geometry\":{\"type\":\"LineString\",\"coordinates\":[" + coordinates + "]}}]}");
    }

    /// <summary>The great-circle distance, on the mean earth radius.</summary>
    private static double Metres((double Lon, double Lat) a, (double Lon, double Lat) b)
    {
        const double radians = Math.PI / 180;
        var h = Math.Pow(Math.Sin((b.Lat - a.Lat) * radians / 2), 2)
            + Math.Cos(a.Lat * radians) * Math.Cos(b.Lat * radians) * Math.Pow(Math.Sin((b.Lon - a.Lon) * radians / 2), 2);
        return 2 * 6_371_008.8 * Math.Asin(Math.Sqrt(h));
    }

    public void Dispose() => _listener.Close();
}
