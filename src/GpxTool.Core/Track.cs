namespace GpxTool.Core;

/// <summary>
/// A track's points, and the edits the commands make to them.
///
/// The list of points is never changed in place: each edit puts a new list in its place. A
/// list once read stays what it was, so the history keeps the lists themselves as its
/// snapshots, and a gesture that read the points before an answer came back still holds what
/// it read.
/// </summary>
public sealed class Track(string? name, IEnumerable<TrackPoint> points)
{
    private TrackPoint[] _points = [.. points];

    public string? Name { get; } = name;

    /// <summary>The junctions that make this track a variant of its family's spine; null for a
    /// track that is nobody's variant.</summary>
    public VariantMark? Variant { get; set; }

    public IReadOnlyList<TrackPoint> Points => _points;

    public int Count => _points.Length;

    public TrackPoint this[int index] => _points[index];

    public void ReplaceAll(IEnumerable<TrackPoint> points) => _points = [.. points];

    public void Insert(int at, TrackPoint point) => Paste(at, [point]);

    /// <summary>Puts the points in front of the point at <paramref name="at"/> - after the last
    /// one where <paramref name="at"/> is the count.</summary>
    public void Paste(int at, IEnumerable<TrackPoint> points) =>
        _points = [.. _points.Take(at), .. points, .. _points.Skip(at)];

    /// <summary>Drops the selected points.</summary>
    public void Delete(Selection selection) => Keep(i => !selection.Contains(i));

    /// <summary>Keeps only the selected points.</summary>
    public void Trim(Selection selection) => Keep(selection.Contains);

    public TrackPoint[] Copy(Selection selection) =>
        [.. selection.ClampedTo(this).Indices.Select(i => _points[i])];

    /// <summary>Drops the selected points, and gives them back.</summary>
    public TrackPoint[] Cut(Selection selection)
    {
        var cut = Copy(selection);
        Delete(selection);
        return cut;
    }

    /// <summary>A track to try an edit on before it is made: the same points and marks, in a
    /// list of its own.</summary>
    public Track Clone() => new(Name, _points) { Variant = Variant };

    /// <summary>Puts the point somewhere else, everything else about it kept.</summary>
    public void Move(int index, double latitude, double longitude) =>
        Replace(index, _points[index].At(latitude, longitude));

    public void SetElevation(int index, double elevation) =>
        Replace(index, _points[index].WithElevation(elevation));

    /// <summary>Turns the whole track end for end.</summary>
    public void Reverse() => _points = [.. Enumerable.Reverse(_points)];

    /// <summary>Turns each run of the selection about, end for end; what lies outside it stays
    /// where it is.</summary>
    public void Reverse(Selection selection)
    {
        var turned = (TrackPoint[])_points.Clone();
        foreach (var run in selection.ClampedTo(this).Runs)
        {
            Array.Reverse(turned, run.Start, run.Count);
        }
        _points = turned;
    }

    /// <summary>Runs the other track's points on after this one's last.</summary>
    public void Join(Track tail) => _points = [.. _points, .. tail._points];

    /// <summary>The first handle - a point not laid by the router - at or after
    /// <paramref name="from"/>; -1 where there is none.</summary>
    public int NextHandle(int from)
    {
        for (var i = Math.Max(from, 0); i < _points.Length; i++)
        {
            if (!_points[i].Routed) return i;
        }
        return -1;
    }

    /// <summary>The last handle at or before <paramref name="from"/>; -1 where there is none.</summary>
    public int PreviousHandle(int from)
    {
        for (var i = Math.Min(from, _points.Length - 1); i >= 0; i--)
        {
            if (!_points[i].Routed) return i;
        }
        return -1;
    }

    private void Keep(Func<int, bool> kept) =>
        _points = [.. _points.Where((_, i) => kept(i))];

    private void Replace(int index, TrackPoint point)
    {
        var replaced = (TrackPoint[])_points.Clone();
        replaced[index] = point;
        _points = replaced;
    }
}
