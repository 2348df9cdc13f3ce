namespace GpxTool.Core;

/// <summary>
/// One waypoint of a waypoint file. Never changed in place: a rename, a note, a symbol or a
/// move is a new waypoint put where the old one stood, which is what lets an undo put the old
/// one back.
/// </summary>
public sealed record Waypoint
{
    public Waypoint(double latitude, double longitude, double? elevation = null, DateTimeOffset? time = null,
                    string? name = null, string? note = null, string? symbol = null)
    {
        Latitude = latitude;
        Longitude = longitude;
        Elevation = elevation;
        Time = time;
        Name = name;
        Note = note;
        Symbol = symbol;
    }

    public double Latitude { get; init; }

    public double Longitude { get; init; }

    public double? Elevation { get; init; }

    public DateTimeOffset? Time { get; init; }

    public string? Name { get; init; }

    public string? Note { get; init; }

    public string? Symbol { get; init; }

    /// <summary>The same waypoint standing somewhere else; its elevation is kept as it was.</summary>
    public Waypoint MovedTo(double latitude, double longitude) =>
        this with { Latitude = latitude, Longitude = longitude };
}

/// <summary>The waypoints of one file, in the file's order.</summary>
public sealed class WaypointCollection(string? name, IEnumerable<Waypoint> waypoints)
{
    private readonly List<Waypoint> _waypoints = [.. waypoints];

    /// <summary>The name the file gives its waypoints, if it gives one.</summary>
    public string? Name { get; } = name;

    public Waypoint this[int index] => _waypoints[index];

    public int Count => _waypoints.Count;

    public IReadOnlyList<Waypoint> Waypoints => _waypoints;

    public void Insert(int index, Waypoint waypoint) => _waypoints.Insert(index, waypoint);

    public void Remove(int index) => _waypoints.RemoveAt(index);

    public void Add(Waypoint waypoint) => _waypoints.Add(waypoint);

    /// <summary>Puts the waypoint at <paramref name="index"/> somewhere else - what a drag does
    /// while it lasts, before the move becomes an edit.</summary>
    public void Move(int index, double latitude, double longitude) =>
        _waypoints[index] = _waypoints[index].MovedTo(latitude, longitude);
}
