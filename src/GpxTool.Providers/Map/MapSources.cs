using System.Globalization;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Microsoft.Data.Sqlite;

namespace GpxTool.Providers.Map;

/// <summary>What a map covers, in degrees: the box the inspector shows and "centre on" frames.</summary>
public sealed record Coverage(double West, double South, double East, double North);

/// <summary>
/// Where the basemaps' tiles come from: local <c>.mbtiles</c> atlases and the online OpenStreetMap
/// tiles. An atlas is SQLite: <c>tiles(zoom_level, tile_column, tile_row, tile_data)</c> with rows
/// counted from the south (TMS), and <c>metadata(name, value)</c>.
/// </summary>
public static class MapSources
{
    /// <summary>Online tiles exist down to this level.</summary>
    private const int OnlineLevels = 19;

    /// <summary>One atlas as a tile layer, named from its metadata (else its file), with the levels
    /// it has. The atlas is opened here once and held open for the layer's reads.</summary>
    public static (TileLayer Layer, IReadOnlyList<int> Levels) OpenAtlas(string path)
    {
        // Levels are read on a connection of their own, closed before the layer's connection is
        // opened.
        var levels = Levels(path);
        var atlas = new Atlas(path);
        var layer = new TileLayer(atlas, 200, 300)
        {
            Name = atlas.Metadata("name") is { Length: > 0 } name ? name : Path.GetFileNameWithoutExtension(path),
            Levels = levels,
        };
        return (layer, levels);
    }

    /// <summary>The OpenStreetMap tiles, asked for with this User-Agent (their terms want one that
    /// names the program) and kept under <paramref name="cacheFolder"/>: what is there is served
    /// from there, online or not.</summary>
    public static TileLayer OpenStreetMap(string agent, string cacheFolder) =>
        new(new OpenStreetMapTiles(agent, Path.Combine(cacheFolder, "OpenStreetMap")), 200, 300)
        {
            // Levels 0 to 19, twenty in all.
            Levels = Enumerable.Range(0, OnlineLevels + 1).ToArray(),
        };

    /// <summary>The atlas's <c>bounds</c>; an atlas without them covers what its finest level's tiles cover.</summary>
    public static Coverage CoverageOf(string path)
    {
        using var atlas = Open(path);
        if (Metadata(atlas, "bounds") is { } bounds)
        {
            // Bounds are read as west, south, east, north; fewer than four values, or one that is
            // not a number, throws.
            var edges = bounds.Split(',').Select(e => double.Parse(e, CultureInfo.InvariantCulture)).ToArray();
            return new Coverage(edges[0], edges[1], edges[2], edges[3]);
        }
        using var command = atlas.CreateCommand();
        command.CommandText = "SELECT zoom_level, MIN(tile_column), MAX(tile_column), MIN(tile_row), MAX(tile_row) " +
            "FROM tiles WHERE zoom_level = (SELECT MAX(zoom_level) FROM tiles)";
        using var reader = command.ExecuteReader();
        // MAX over an empty table still returns one row, of nulls, so a null level is what marks
        // an atlas with no tiles.
        if (!reader.Read() || reader.IsDBNull(0))
            throw new InvalidDataException("the atlas has no tiles.");
        var tiles = (double)(1 << reader.GetInt32(0));
        // TMS row r is XYZ row tiles-1-r, whose bottom edge is the top of XYZ row tiles-r, so the
        // lowest stored row gives the south edge. At zoom 1 with all four tiles this gives west
        // -180, east 180, south about -85.05 and north about 85.05.
        return new Coverage(reader.GetInt32(1) / tiles * 360 - 180, Latitude(tiles - reader.GetInt32(3), tiles),
            (reader.GetInt32(2) + 1) / tiles * 360 - 180, Latitude(tiles - 1 - reader.GetInt32(4), tiles));
    }

    /// <summary>The zoom levels the atlas holds tiles for, rising.</summary>
    public static IReadOnlyList<int> Levels(string path)
    {
        using var atlas = Open(path);
        using var command = atlas.CreateCommand();
        command.CommandText = "SELECT DISTINCT zoom_level FROM tiles ORDER BY zoom_level";
        using var reader = command.ExecuteReader();
        var levels = new List<int>();
        while (reader.Read())
            levels.Add(reader.GetInt32(0));
        return levels;
    }

    /// <summary>Read-only, so a path that is no atlas fails instead of becoming an empty one, and
    /// unpooled, so the file is let go when done with.</summary>
    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    private static string? Metadata(SqliteConnection atlas, string name)
    {
        using var command = atlas.CreateCommand();
        command.CommandText = "SELECT value FROM metadata WHERE name = $name";
        command.Parameters.AddWithValue("$name", name);
        // A missing row, or a value that is not text, gives null.
        return command.ExecuteScalar() as string;
    }

    /// <summary>The latitude of an XYZ tile row's top edge.</summary>
    internal static double Latitude(double row, double tiles) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * row / tiles))) * 180 / Math.PI;

    /// <summary>An open atlas. The layer asks from several threads at once and a connection serves
    /// one, so the reads take turns.</summary>
    private sealed class Atlas(string path) : ITileSource
    {
        private readonly SqliteConnection _connection = Open(path);

        public string? Metadata(string name)
        {
            // This takes the same lock as Tile, so metadata and tile reads never overlap on the
            // connection.
            lock (_connection) return MapSources.Metadata(_connection, name);
        }

        public byte[]? Tile(int zoom, int column, int row)
        {
            lock (_connection)
            {
                using var command = _connection.CreateCommand();
                command.CommandText = "SELECT tile_data FROM tiles WHERE zoom_level = $zoom AND tile_column = $column AND tile_row = $row";
                command.Parameters.AddWithValue("$zoom", zoom);
                command.Parameters.AddWithValue("$column", column);
                // The layer asks for XYZ rows counted from the north, while the atlas stores TMS
                // rows; at zoom 2, row 0 is stored as row 3.
                command.Parameters.AddWithValue("$row", (1 << zoom) - 1 - row);
                return command.ExecuteScalar() as byte[];
            }
        }
    }

    /// <summary>OpenStreetMap's tile server behind a folder of the tiles already fetched. A tile that
    /// cannot be fetched (offline, refused) is simply not there, and the layer does not ask for it
    /// again; after a failure the server is left alone for a while and only the folder answers, so
    /// an offline map fills from the cache at once instead of waiting on every tile in turn.</summary>
    private sealed class OpenStreetMapTiles : ITileSource
    {
        private static readonly TimeSpan Rest = TimeSpan.FromMinutes(1);

        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _folder;
        private DateTime _restingUntil = DateTime.MinValue;

        public OpenStreetMapTiles(string agent, string folder)
        {
            _folder = folder;
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", agent);
        }

        public byte[]? Tile(int zoom, int column, int row)
        {
            var cached = Path.Combine(_folder, zoom.ToString(CultureInfo.InvariantCulture), column.ToString(CultureInfo.InvariantCulture),
                row.ToString(CultureInfo.InvariantCulture) + ".png");
            // A cached tile is served however old it is, and also while the server rests.
            if (File.Exists(cached))
                return File.ReadAllBytes(cached);
            if (DateTime.UtcNow < _restingUntil)
                return null;
            try
            {
                // GetByteArrayAsync throws for a refused status too, so a refusal rests the server
                // just as being offline does. The client's timeout surfaces as
                // TaskCanceledException.
                var png = _http.GetByteArrayAsync($"https://tile.openstreetmap.org/{zoom}/{column}/{row}.png").GetAwaiter().GetResult();
                Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
                File.WriteAllBytes(cached, png);
                return png;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                _restingUntil = DateTime.UtcNow + Rest;
                return null;
            }
        }
    }
}
