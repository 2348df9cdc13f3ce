namespace GpxTool.Core;

/// <summary>
/// One point of a track, as recorded or as drawn.
///
/// A point is never changed once a track holds it: an edit puts a new point in its place, so
/// that the points an undo keeps are still what they were. Two points are the same only when
/// they are one object - the same file read twice gives points equal in value and identical in
/// nothing, and whoever needs to match them compares their coordinates.
/// </summary>
public sealed class TrackPoint(double latitude, double longitude, double? elevation = null,
                               DateTimeOffset? time = null, int satellites = 0, bool routed = false)
{
    public double Latitude { get; } = latitude;

    public double Longitude { get; } = longitude;

    /// <summary>Metres above the sea, or null where the file gave none.</summary>
    public double? Elevation { get; } = elevation;

    public DateTimeOffset? Time { get; } = time;

    /// <summary>The satellites the receiver saw for this fix (GPX's <c>sat</c>); 0 where the
    /// file says nothing.</summary>
    public int Satellites { get; } = satellites;

    /// <summary>
    /// Laid by the router between two handles, rather than placed by hand. The only thing set
    /// after a point is made - by whoever made it, before any track holds it.
    /// </summary>
    public bool Routed { get; set; } = routed;

    /// <summary>The same point standing somewhere else, everything else kept.</summary>
    internal TrackPoint At(double latitude, double longitude) =>
        new(latitude, longitude, Elevation, Time, Satellites, Routed);

    /// <summary>The same point at another height.</summary>
    internal TrackPoint WithElevation(double elevation) =>
        new(Latitude, Longitude, elevation, Time, Satellites, Routed);

    /// <summary>
    /// Whether the point stands where a junction names - the test a junction is found by, since a
    /// file read again has the same values and none of the same points. Within a ten-millionth
    /// of a degree, about a centimetre: a file keeps seven decimals, so a mark read back from one
    /// may differ by that rounding from the point it was taken from.
    /// </summary>
    internal bool SamePlace(double latitude, double longitude) =>
        Math.Abs(Latitude - latitude) <= 1e-7 && Math.Abs(Longitude - longitude) <= 1e-7;
}
