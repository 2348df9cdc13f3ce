namespace GpxTool.Core;

/// <summary>A run of consecutive points, first and last included.</summary>
public readonly record struct Run(int Start, int End)
{
    public int Count => End - Start + 1;
}

/// <summary>
/// The points picked on one track: runs of consecutive points, kept in order, apart and
/// merged, so that two selections of the same points are equal however they were made.
/// Indices only - a selection made before an edit is clamped to what the edit left.
/// </summary>
public sealed class Selection : IEquatable<Selection>
{
    private readonly Run[] _runs;

    private Selection(Run[] runs) => _runs = runs;

    public static Selection Empty { get; } = new([]);

    public static Selection At(int index) => new([new Run(index, index)]);

    /// <summary>The points from one index to another, whichever way round they are given.</summary>
    public static Selection Between(int from, int to) => new([new Run(Math.Min(from, to), Math.Max(from, to))]);

    /// <summary>The points of any runs, in any order, overlapping or not.</summary>
    public static Selection Of(IEnumerable<Run> runs)
    {
        var merged = new List<Run>();
        foreach (var run in runs.Select(r => r.Start <= r.End ? r : new Run(r.End, r.Start)).OrderBy(r => r.Start))
        {
            if (merged.Count > 0 && run.Start <= merged[^1].End + 1)
            {
                merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, run.End) };
            }
            else
            {
                merged.Add(run);
            }
        }
        return new([.. merged]);
    }

    /// <summary>Every point of the track.</summary>
    public static Selection Of(Track track) => track.Count == 0 ? Empty : Between(0, track.Count - 1);

    /// <summary>
    /// The stack the point at <paramref name="index"/> belongs to: it and its neighbours within
    /// the radius - the jitter a receiver records while standing still. Every point of a stack
    /// gives the same stack, so a selection is "one point" exactly when it equals the stack of
    /// its first point.
    /// </summary>
    public static Selection StackAt(Track track, int index, double radius)
    {
        if (index < 0 || index >= track.Count) return Empty;
        var stack = Stacks(track, radius).First(s => s.End >= index);
        return Between(stack.Start, stack.End);
    }

    /// <summary>
    /// The track cut into stacks from its start: each stack runs on while its points stay
    /// within the radius of its first. A point on its own is a stack of one.
    /// </summary>
    internal static IEnumerable<Run> Stacks(Track track, double radius)
    {
        var start = 0;
        for (var i = 1; i <= track.Count; i++)
        {
            if (i < track.Count && Geo.Distance(track[start], track[i]) <= radius) continue;
            yield return new Run(start, i - 1);
            start = i;
        }
    }

    /// <summary>What is left of the selection on the track as it is now.</summary>
    public Selection ClampedTo(Track track) =>
        _runs.Length == 0 || (_runs[0].Start >= 0 && _runs[^1].End < track.Count)
            ? this
            : new([.. _runs.Where(r => r.End >= 0 && r.Start < track.Count)
                           .Select(r => new Run(Math.Max(r.Start, 0), Math.Min(r.End, track.Count - 1)))]);

    public bool IsEmpty => _runs.Length == 0;

    /// <summary>One run, without a gap - what the commands that need a start and an end act on.</summary>
    public bool IsContiguous => _runs.Length <= 1;

    public IReadOnlyList<Run> Runs => _runs;

    public int Count => _runs.Sum(r => r.Count);

    /// <summary>The first point picked; -1 for an empty selection.</summary>
    public int Start => _runs.Length == 0 ? -1 : _runs[0].Start;

    /// <summary>The last point picked; -1 for an empty selection.</summary>
    public int End => _runs.Length == 0 ? -1 : _runs[^1].End;

    public IEnumerable<int> Indices => _runs.SelectMany(r => Enumerable.Range(r.Start, r.Count));

    public bool Contains(int index) => _runs.Any(r => r.Start <= index && index <= r.End);

    /// <summary>
    /// The selection stretched to take in <paramref name="index"/>: the points between it and the
    /// nearest point already picked join the selection, and its other runs stay as they were.
    /// </summary>
    public Selection ExtendedTo(int index)
    {
        if (_runs.Length == 0) return At(index);
        var nearest = _runs.Select(r => Math.Clamp(index, r.Start, r.End)).MinBy(i => Math.Abs(i - index));
        return Of([.. _runs, new Run(nearest, index)]);
    }

    public bool Equals(Selection? other) => other is not null && _runs.AsSpan().SequenceEqual(other._runs);

    public override bool Equals(object? obj) => Equals(obj as Selection);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var run in _runs) hash.Add(run);
        return hash.ToHashCode();
    }

    /// <summary>The runs as the inspector prints them: <c>12-14, 20</c>.</summary>
    public override string ToString() =>
        string.Join(", ", _runs.Select(r => r.Count == 1 ? $"{r.Start}" : $"{r.Start}-{r.End}"));
}
