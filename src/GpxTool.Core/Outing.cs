namespace GpxTool.Core;

/// <summary>How a junction mark reads against the spine as it is now.</summary>
public enum JunctionState
{
    /// <summary>The spine has the point on that pass, and the variant's end stands on it.</summary>
    Attached,

    /// <summary>The spine still has the point, but the variant's end has moved off it.</summary>
    Moved,

    /// <summary>The spine has no such point on that pass any more: it was moved, taken out, or
    /// the spine's points were reordered under it.</summary>
    Reordered,
}

/// <summary>
/// One junction mark resolved against the spine: the spine index it stands on where the spine
/// still has it (attached, or with the variant's end moved off it), none where the spine lost it.
/// </summary>
public readonly record struct Junction(JunctionMark Mark, int? SpineIndex, JunctionState State)
{
    public bool IsAttached => State == JunctionState.Attached;
}

/// <summary>A variant track read against its spine: its start's and its end's junction, each
/// null where the variant records none at that end.</summary>
public sealed record Variant(Track Track, Junction? Start, Junction? End)
{
    /// <summary>A junction it records no longer meets the spine.</summary>
    public bool IsBroken => Start is { IsAttached: false } || End is { IsAttached: false };

    /// <summary>In the family, but recording no junction yet.</summary>
    public bool IsNotYetAttached => Start is null && End is null;
}

/// <summary>
/// A family read as a whole: its spine, and each variant resolved against it. Worked out again
/// from the tracks whenever they may have changed, never kept up to date by hand.
/// </summary>
public sealed class Outing
{
    private Outing(IReadOnlyList<Variant> variants) => Variants = variants;

    public IReadOnlyList<Variant> Variants { get; }

    /// <summary>Resolves every variant's marks against the spine.</summary>
    public static Outing Of(Track spine, IEnumerable<Track> variants) =>
        new([.. variants.Select(variant => new Variant(variant,
            Resolve(spine, variant, JunctionEnd.Start),
            Resolve(spine, variant, JunctionEnd.End)))]);

    /// <summary>The spine point at <paramref name="index"/> named as a junction mark for the
    /// given end of a variant: its coordinates, and how many times the track stood on them before.</summary>
    public static JunctionMark MarkAt(Track track, int index, JunctionEnd end)
    {
        var point = track[index];
        var pass = 0;
        for (var i = 0; i < index; i++)
        {
            if (track[i].SamePlace(point.Latitude, point.Longitude)) pass++;
        }
        return new JunctionMark(point.Latitude, point.Longitude, end, pass);
    }

    private static Junction? Resolve(Track spine, Track variant, JunctionEnd end)
    {
        if (variant.Variant?.Junctions.FirstOrDefault(j => j.End == end) is not { } mark) return null;

        int? index = null;
        var pass = 0;
        for (var i = 0; i < spine.Count && index is null; i++)
        {
            if (spine[i].SamePlace(mark.Latitude, mark.Longitude) && pass++ == mark.Pass) index = i;
        }
        if (index is null) return new Junction(mark, null, JunctionState.Reordered);

        var stands = variant.Count > 0
                     && variant[end == JunctionEnd.Start ? 0 : variant.Count - 1].SamePlace(mark.Latitude, mark.Longitude);
        return new Junction(mark, index, stands ? JunctionState.Attached : JunctionState.Moved);
    }
}
