using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace GpxTool.Providers.Routing;

/// <summary>
/// A BRouter server, asked over its web API for the road between points. The server is the
/// whole endpoint the settings hold (<c>https://brouter.de/brouter</c>, <c>http://nas:17777/brouter</c>),
/// and the answer is GeoJSON: the route is the first feature's line.
/// </summary>
public sealed class BRouter(HttpClient http, string server, string profile)
{
    /// <summary>The profiles BRouter ships, offered by the settings; the box takes any other name
    /// a server of one's own knows.</summary>
    public static IReadOnlyList<string> Profiles { get; } =
        ["trekking", "fastbike", "safety", "shortest", "hiking-mountain", "mtb", "car-fast"];

    /// <summary>The route through the points, in order, as (latitude, longitude): from the road
    /// nearest the first to the road nearest the last. A server that refuses, or answers
    /// something that is no route, throws <see cref="HttpRequestException"/> or
    /// <see cref="RoutingException"/>, the failures the routing session lays a straight line for.</summary>
    public async Task<IReadOnlyList<(double, double)>> Route(IReadOnlyList<(double Latitude, double Longitude)> points)
    {
        var lonlats = string.Join('|', points.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.Longitude:0.######},{p.Latitude:0.######}")));
        var ask = $"{server}?lonlats={Uri.EscapeDataString(lonlats)}&profile={Uri.EscapeDataString(profile)}&alternativeidx=0&format=geojson";

        using var answer = await http.GetAsync(ask);
        var body = await answer.Content.ReadAsStringAsync();

        // BRouter says why it refuses in plain text ("from-position not mapped in existing
        // datafile"): the log keeps that, the status line the code it came with.
        if (!answer.IsSuccessStatusCode) throw new HttpRequestException(body.Trim(), null, answer.StatusCode);

        try
        {
            using var json = JsonDocument.Parse(body);
            var line = json.RootElement.GetProperty("features")[0].GetProperty("geometry").GetProperty("coordinates");
            var route = line.EnumerateArray().Select(c => (c[1].GetDouble(), c[0].GetDouble())).ToList();
            return route.Count > 0 ? route : throw new RoutingException("Reason.NoRoute", "the route has no points.");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
        {
            throw new RoutingException("Reason.NoRoute", "the answer is no route: " + e.Message);
        }
    }
}

/// <summary>Why no route came: <see cref="Reason"/> is the key of the words the user is shown,
/// the message is the detail the log keeps.</summary>
public sealed class RoutingException(string reason, string? detail = null) : Exception(detail ?? reason)
{
    public string Reason { get; } = reason;
}
