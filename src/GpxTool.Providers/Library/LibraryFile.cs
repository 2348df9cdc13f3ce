using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Providers.Library;

/// <summary>What a library file is, by what it holds: what a double-click does with it, and what the inspector calls it.</summary>
public enum LibraryFileKind
{
    /// <summary>A GPX (or a foreign format read as one) holding at least one track: it opens in the workspace.</summary>
    Track,
    /// <summary>Waypoints and no track: it opens as a waypoint file.</summary>
    Waypoints,
    /// <summary>An .mbtiles atlas: it opens as a map layer.</summary>
    Map,
    /// <summary>Nothing in it - no byte, or neither track nor waypoint.</summary>
    Empty,
    /// <summary>A file that could not be read; its <see cref="LibraryFile.Problem"/> says why.</summary>
    Unreadable,
}

/// <summary>One track of a library file, as the inspector reads it out before the file is opened.</summary>
public sealed record LibraryTrack(string? Name, int Points, TrackFigures Figures);

/// <summary>
/// A file of the library as it was read when the library was last scanned: enough to show
/// it in the tree and the inspector, and to find its family, without opening it.
/// </summary>
public sealed record LibraryFile
{
    /// <summary>The climb threshold the figures are counted with - the one an open track's are.</summary>
    private const double ClimbThreshold = 10d;

    public LibraryFileKind Kind { get; init; }
    public required string Path { get; init; }
    /// <summary>The file's name without its extension - what its row and its tracks are called.</summary>
    public required string Name { get; init; }
    public required string RelativePath { get; init; }
    /// <summary>The folder it is in, relative to the library's root; empty at the root.</summary>
    public required string Folder { get; init; }
    /// <summary>Whether one of its tracks records the track it is a variant of.</summary>
    public bool IsVariant { get; init; }
    /// <summary>Several tracks in one file - separated before anything is edited in it.</summary>
    public bool IsCompound { get; init; }
    /// <summary>Whether the file is already in the library's layout, byte for byte.</summary>
    public bool IsFormatted { get; init; }
    public IReadOnlyList<LibraryTrack> Tracks { get; init; } = [];
    /// <summary>How many waypoints it holds.</summary>
    public int Waypoints { get; init; }
    public long Bytes { get; init; }
    public DateTimeOffset Modified { get; init; }
    /// <summary>Why it could not be read, null when it could.</summary>
    public Exception? Problem { get; init; }

    /// <summary>The files a library shows: GPX, the foreign formats read as GPX, and .mbtiles atlases.</summary>
    internal static bool Shown(string path) =>
        System.IO.Path.GetExtension(path).ToLowerInvariant() is ".gpx" or ".mbtiles" || ForeignFormats.Of(path) is not null;

    /// <summary>Reads a file of the library under <paramref name="root"/>. An atlas is not opened: its size and date say enough here.</summary>
    internal static LibraryFile Read(string root, string path)
    {
        var info = new FileInfo(path);
        var relative = System.IO.Path.GetRelativePath(root, path);
        var file = new LibraryFile
        {
            Path = path,
            Name = System.IO.Path.GetFileNameWithoutExtension(path),
            RelativePath = relative,
            Folder = System.IO.Path.GetDirectoryName(relative) ?? "",
            Bytes = info.Length,
            Modified = info.LastWriteTimeUtc,
        };
        if (info.Extension.Equals(".mbtiles", StringComparison.OrdinalIgnoreCase)) return file with { Kind = LibraryFileKind.Map };
        if (info.Length == 0) return file with { Kind = LibraryFileKind.Empty };
        try
        {
            var document = GpxDocument.Load(path);
            var tracks = new GpxTrackMapper().Read(document, null);
            var waypoints = document.Xml.Root!.Elements().Count(e => e.Name.LocalName == "wpt");
            return file with
            {
                Kind = tracks.Count > 0 ? LibraryFileKind.Track
                    : waypoints > 0 ? LibraryFileKind.Waypoints : LibraryFileKind.Empty,
                IsVariant = tracks.Any(m => m.Track.Variant is not null),
                IsCompound = CompoundFile.Is(document),
                IsFormatted = document.IsFormatted,
                Tracks = [.. tracks.Select(m => new LibraryTrack(m.Track.Name, m.Track.Count, Figures.Of(m.Track, ClimbThreshold)))],
                Waypoints = waypoints,
            };
        }
        catch (Exception error)
        {
            // The row still shows, and says why it cannot be opened.
            return file with { Kind = LibraryFileKind.Unreadable, Problem = error };
        }
    }
}
