// Stands in for Mapsui's geometry (MPoint, MRect, ChangeType): Mapsui is not served by any registry here.
namespace Mapsui;

/// <summary>A point on the map, in the map's own units: metres of web Mercator.</summary>
public sealed record MPoint(double X, double Y);

/// <summary>A box on the map, in web Mercator metres, west-south to east-north.</summary>
public sealed record MRect(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;

    /// <summary>The same box with a margin on every side, so what it frames does not touch the edge.</summary>
    public MRect Grow(double margin) => new(MinX - margin, MinY - margin, MaxX + margin, MaxY + margin);

    public bool Contains(MPoint point) => point.X >= MinX && point.X <= MaxX && point.Y >= MinY && point.Y <= MaxY;
}

/// <summary>What a refresh is for: a change that goes on (a slider being dragged).</summary>
public enum ChangeType
{
    Continuous,
}
