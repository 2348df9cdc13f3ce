namespace GpxTool.Providers.Library;

/// <summary>What a folder is to the library, read before anything is written into it.</summary>
public enum LibraryState
{
    /// <summary>Our marker, and the repository it goes with: the history is ours to write.</summary>
    Ours,
    /// <summary>A git repository someone else made - never written to without asking.</summary>
    Foreign,
    /// <summary>Neither a marker nor a repository: nothing has been kept here yet.</summary>
    Unmarked,
    /// <summary>Our marker without its repository - the folder was copied without its hidden files.</summary>
    Lost,
    /// <summary>Marked by a later version, which knows what its history means; this one does not.</summary>
    NewerFormat,
    MissingFolder,
    CannotRead,
}

/// <summary>
/// A folder's state, the format its marker names (0 where there is none), how many track
/// files it holds - what starting a history would record - and, for a folder that cannot
/// be read, why.
/// </summary>
public sealed record LibraryStatus(LibraryState State, int Format, int Tracks, string Detail);

/// <summary>
/// The file that says a folder's repository is a UniGpx history. It lives beside the
/// repository, not inside it, so a folder copied without its repository still says it
/// had one - and that history is reported lost rather than silently started again.
/// </summary>
public static class LibraryMarker
{
    /// <summary>The marker's name in the library's folder - hidden, as the repository is.</summary>
    internal const string Name = ".unigpx";

    /// <summary>The history's layout this version writes: a later one is left alone.</summary>
    internal const int Format = 1;

    public static LibraryStatus Inspect(string root)
    {
        if (!Directory.Exists(root)) return new(LibraryState.MissingFolder, 0, 0, "");
        int tracks;
        int? format;
        try
        {
            tracks = TrackFiles(root).Count();
            format = FormatOf(Path.Combine(root, Name));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new(LibraryState.CannotRead, 0, 0, error.Message);
        }
        var repository = Directory.Exists(Path.Combine(root, ".git"));
        return format switch
        {
            null => new(repository ? LibraryState.Foreign : LibraryState.Unmarked, 0, tracks, ""),
            > Format => new(LibraryState.NewerFormat, format.Value, tracks, ""),
            _ => new(repository ? LibraryState.Ours : LibraryState.Lost, format.Value, tracks, ""),
        };
    }

    /// <summary>Says the folder's repository is ours, in this version's format.</summary>
    internal static void Mark(string root) =>
        File.WriteAllText(Path.Combine(root, Name), $"format={Format}\n");

    /// <summary>The format a marker names, null when there is no marker.</summary>
    private static int? FormatOf(string marker)
    {
        if (!File.Exists(marker)) return null;
        var line = File.ReadLines(marker).FirstOrDefault(l => l.StartsWith("format=", StringComparison.Ordinal));
        return int.TryParse(line?["format=".Length..], out var format) ? format : 0;
    }

    /// <summary>
    /// The GPX files under a library's folder - what its history keeps. Hidden entries are
    /// passed over: the repository, the marker, and a repository kept aside.
    /// </summary>
    internal static IEnumerable<string> TrackFiles(string root) =>
        Directory.EnumerateFiles(root, "*.gpx", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = false,
        });
}
