using System.IO.Compression;

namespace GpxTool.Providers.Elevation;

/// <summary>
/// The elevation tiles fetched from the DEM host: one-degree SRTM tiles in the skadi layout,
/// gzipped on the wire and kept unpacked in a folder of the tile cache, where they open as any
/// other <c>.hgt</c>.
/// </summary>
/// <param name="fetch">One tile's <c>.hgt.gz</c> body by its name, <c>null</c> where the host has
/// none - the sea has no tiles.</param>
public sealed class OnlineTiles(string folder, Func<string, CancellationToken, Task<Stream?>> fetch)
{
    /// <summary>The folder the tiles are kept in.</summary>
    public string Folder { get; } = folder;

    /// <summary>The tiles' folder inside a tile cache: beside the map tiles, apart from them.</summary>
    public static string FolderIn(string tileCache) => Path.Combine(tileCache, "skadi");

    /// <summary>The tiles a folder already holds, none while there is no folder.</summary>
    public static IEnumerable<string> CachedIn(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.hgt") : [];

    /// <summary>The names of the tiles under some points, each once: a tile is named by its
    /// south-west corner, like <c>N47E011</c>.</summary>
    public static IReadOnlyList<string> Under(IEnumerable<(double Lat, double Lon)> points) =>
        points.Select(p => ((int)Math.Floor(p.Lat), (int)Math.Floor(p.Lon)))
            .Distinct()
            .Select(c => $"{(c.Item1 < 0 ? 'S' : 'N')}{Math.Abs(c.Item1):00}{(c.Item2 < 0 ? 'W' : 'E')}{Math.Abs(c.Item2):000}")
            .ToList();

    /// <summary>Those of the named tiles the folder does not hold yet.</summary>
    public IReadOnlyList<string> Missing(IEnumerable<string> names) =>
        names.Where(n => !File.Exists(Path.Combine(Folder, n + ".hgt"))).ToList();

    /// <summary>Fetch one tile and unpack it into the folder. It is written under another name
    /// and renamed once whole, so a cancelled download never leaves a cut tile to be opened.</summary>
    public async Task Fetch(string name, CancellationToken cancel)
    {
        await using var body = await fetch(name, cancel);
        if (body is null) return;

        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name + ".hgt");
        var part = path + ".part";
        try
        {
            await using (var gzip = new GZipStream(body, CompressionMode.Decompress))
            await using (var file = File.Create(part))
            {
                await gzip.CopyToAsync(file, cancel);
            }
            File.Move(part, path, true);
        }
        finally
        {
            File.Delete(part);
        }
    }
}
