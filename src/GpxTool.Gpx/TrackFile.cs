using System.Xml.Linq;
using GpxTool.Core;

namespace GpxTool.Gpx;

/// <summary>
/// The files the program makes itself - a new track, a part saved on its own, a split's
/// tail, a variant, an exported version. Each goes under a name nothing there holds yet,
/// and none is ever written over another file.
/// </summary>
public static class TrackFile
{
    /// <summary>
    /// The name itself where no file or folder in the folder holds it yet - with whatever
    /// extension - otherwise the name with the first number that is free: name_2, name_3...
    /// </summary>
    public static string Free(string folder, string stem)
    {
        var taken = Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFileSystemInfos()
                                       .SelectMany(entry => entry is FileInfo
                                                       ? [entry.Name, Path.GetFileNameWithoutExtension(entry.Name)]
                                                       : new[] { entry.Name })
                                       .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];
        var free = stem;
        for (var n = 2; taken.Contains(free); n++)
        {
            free = $"{stem}_{n}";
        }
        return free;
    }

    /// <summary>
    /// Writes the points as a track of their own beside <paramref name="beside"/> - in
    /// <paramref name="home"/> where one is given - named <paramref name="name"/>, or the
    /// first free name after it; <paramref name="mark"/> makes it a variant.
    /// </summary>
    public static string Write(GpxTrackMapper mapper, string beside, string name, IReadOnlyList<TrackPoint> points,
                               VariantMark? mark = null, string? home = null)
    {
        var folder = home ?? Path.GetDirectoryName(Path.GetFullPath(beside))!;
        var free = Free(folder, name);
        return Create(Path.Combine(folder, free + ".gpx"), Document(mapper, free, points, mark).ToBytes());
    }

    /// <summary>
    /// Writes the points as a new track at exactly that path, its track named after the file.
    /// </summary>
    public static string WriteNew(GpxTrackMapper mapper, string path, IReadOnlyList<TrackPoint> points) =>
        Create(path, Document(mapper, Path.GetFileNameWithoutExtension(path), points, null).ToBytes());

    /// <summary>
    /// Writes the bytes as they are beside <paramref name="beside"/>, with its extension,
    /// under the first free name after <paramref name="name"/>.
    /// </summary>
    public static string WriteBytes(string beside, string name, byte[] bytes)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(beside))!;
        return Create(Path.Combine(folder, Free(folder, name) + Path.GetExtension(beside)), bytes);
    }

    /// <summary>
    /// Writes a file that must not be there yet: a file that is there fails the write and
    /// stays as it was.
    /// </summary>
    internal static string Create(string path, byte[] bytes)
    {
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            file.Write(bytes);
        }
        return path;
    }

    static GpxDocument Document(GpxTrackMapper mapper, string name, IReadOnlyList<TrackPoint> points, VariantMark? mark)
    {
        var document = GpxDocument.Empty();
        document.Xml.Root!.Add(new XElement(GpxDocument.Gpx11 + "trk", new XElement(GpxDocument.Gpx11 + "name", name)));
        var mapped = mapper.Read(document, null)[0];
        mapped.Track.ReplaceAll(points);
        mapped.Track.Variant = mark;
        mapper.Write(mapped);
        return document;
    }
}
