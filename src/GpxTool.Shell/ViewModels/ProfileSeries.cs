namespace GpxTool.Shell.ViewModels;

/// One profile row: a track's path against cumulative distance.
public readonly record struct ProfileSeries(OpenTrack Track, double[] Distances)
{
    /// <summary>
    /// Equality of this record compares both arrays by reference, not contents.
    /// </summary>
    public double?[] Resolved { get; init; }
}
