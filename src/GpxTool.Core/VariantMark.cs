namespace GpxTool.Core;

/// <summary>Which end of a variant a junction ties to its spine.</summary>
public enum JunctionEnd
{
    Start,
    End,
}

/// <summary>
/// Where one end of a variant meets its spine, as the variant's file records it: the spine
/// point's coordinates, and which pass of the spine over those coordinates it is - a spine
/// that goes out and back crosses the same point twice, and only the pass tells them apart.
/// Named by coordinates rather than by index, so that points put in or taken out elsewhere on
/// the spine leave the junction where it was.
/// </summary>
public sealed record JunctionMark(double Latitude, double Longitude, JunctionEnd End, int Pass);

/// <summary>
/// What makes a track a variant: the junctions it records. None at all is a variant not yet
/// attached - it belongs to the family, and meets the spine nowhere yet.
/// </summary>
public sealed class VariantMark(IEnumerable<JunctionMark> junctions)
{
    public IReadOnlyList<JunctionMark> Junctions { get; } = [.. junctions];
}
