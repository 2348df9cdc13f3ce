using System.Xml.Linq;
using GpxTool.Core;

namespace GpxTool.Gpx;

/// <summary>
/// A file holding several tracks, or a track in several segments. Nothing edits such a file:
/// it is taken apart first into a folder of its own - a file per track, or one track joined
/// from all of them - and the original stays as it was.
/// </summary>
public static class CompoundFile
{
    /// <summary>
    /// What taking a file apart wrote: the folder, the track files, the waypoint file where
    /// the original had waypoints, and - joined into one - the gaps it was joined across, in metres.
    /// </summary>
    public sealed record Separated(string Folder, IReadOnlyList<string> Tracks, string? Waypoints, IReadOnlyList<double> Jumps);

    static XNamespace G => GpxDocument.Gpx11;

    /// <summary>
    /// Whether the document holds more than one track, counting each segment of a track as
    /// one - as the program opens them.
    /// </summary>
    public static bool Is(GpxDocument document) =>
        document.Xml.Root!.Children("trk").Sum(trk => Math.Max(1, trk.Children("trkseg").Count())) > 1;

    /// <summary>
    /// The folder a file's parts go to: named after it, and free.
    /// </summary>
    public static string FolderFor(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        return Path.Combine(folder, TrackFile.Free(folder, Path.GetFileNameWithoutExtension(path) + "_parts"));
    }

    /// <summary>
    /// Writes the document's tracks into the folder FolderFor names: a file for each, named
    /// after its track, or - <paramref name="merge"/> - one track of all their points in
    /// order, named after the file. Its waypoints go to a file of their own. Each file is in
    /// the library's layout, and carries the original's metadata.
    /// </summary>
    public static Separated Separate(GpxDocument document, string path, bool merge)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var folder = Directory.CreateDirectory(FolderFor(path)).FullName;
        var metadata = document.Xml.Root!.Child("metadata");
        var pieces = new GpxTrackMapper().Read(document, null).Where(p => p.Segment is not null).ToList();

        var tracks = new List<string>();
        var jumps = new List<double>();
        if (merge)
        {
            var ends = pieces.Select(p => p.Track).Where(t => t.Count > 0).ToList();
            for (var i = 1; i < ends.Count; i++)
            {
                jumps.Add(Geo.Distance(ends[i - 1][ends[i - 1].Count - 1], ends[i][0]));
            }
            var points = pieces.SelectMany(p => p.Segment!.Children("trkpt"));
            tracks.Add(Write(folder, stem, metadata, new XElement(G + "trk", new XElement(G + "trkseg", points))));
        }
        else
        {
            for (var i = 0; i < pieces.Count; i++)
            {
                var trk = pieces[i].Trk;
                var name = Usable(trk.Child("name")?.Value) ?? $"{stem}_{i + 1}";
                tracks.Add(Write(folder, name, metadata,
                                 new XElement(trk.Name, trk.Elements().Where(e => e.Name.LocalName != "trkseg"), pieces[i].Segment)));
            }
        }

        var waypoints = document.Xml.Root!.Children("wpt").ToList() is { Count: > 0 } wpts
            ? Write(folder, stem + "_waypoints", [metadata, .. wpts])
            : null;
        return new Separated(folder, tracks, waypoints, jumps);
    }

    /// <summary>
    /// A file of its own in the library's layout, under the first free name after
    /// <paramref name="name"/>; a track in it carries the file's name, as the library's do.
    /// </summary>
    static string Write(string folder, string name, params XElement?[] content)
    {
        var free = TrackFile.Free(folder, name);
        var document = GpxDocument.Empty();
        document.Xml.Root!.Add(content);
        document.Xml.Root.Child("trk")?.Set("name", free);
        return TrackFile.Create(Path.Combine(folder, free + ".gpx"), document.ToBytes());
    }

    /// <summary>
    /// A track's name as a file name, its unusable characters made plain; null where it has none.
    /// </summary>
    static string? Usable(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        return new string([.. name.Trim().Select(c => invalid.Contains(c) ? '_' : c)]);
    }
}
