/*
 * Tests map layers from an MBTiles atlas built by hand in SQLite and from an online source's tile
 * cache on disk. The atlas test checks zoom levels, the layer name, coverage from the bounds and
 * then from the tiles alone, and the TMS-to-XYZ row flip. It also checks that a missing path
 * throws without creating a file.
 */
using GpxTool.Providers.Map;
using Microsoft.Data.Sqlite;

namespace GpxTool.Tests.Map;

public class MapSourcesTests : TempFolder
{
    [Fact]
    public void AnAtlasGivesItsLevelsCoverageAndTilesWithTheRowFlipped()
    {
        var path = Path.Combine(Folder, "tiny.mbtiles");
        // The bounds value is ordered west, south, east, north, matching Coverage's argument
        // order.
        Sql(path, "CREATE TABLE metadata (name TEXT, value TEXT)",
            "CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)",
            "INSERT INTO metadata VALUES ('name', 'Tiny'), ('bounds', '5.5,45.25,6.75,46.5')",
            "INSERT INTO tiles VALUES (4, 8, 10, x'010203'), (3, 4, 5, x'09')");

        var (layer, levels) = MapSources.OpenAtlas(path);
        Assert.Equal([3, 4], levels);
        Assert.Equal("Tiny", layer.Name);
        Assert.Equal(new Coverage(5.5, 45.25, 6.75, 46.5), MapSources.CoverageOf(path));
        // TMS row 10 of 16 is XYZ row 5.
        Assert.Equal([1, 2, 3], layer.Source.Tile(4, 8, 5));
        // Asking for row 10 at zoom 4 flips to TMS row 5 (15 - 10), where no tile is stored.
        Assert.Null(layer.Source.Tile(4, 8, 10));

        // Without bounds, the finest level's tiles say what is covered.
        Sql(path, "DELETE FROM metadata WHERE name = 'bounds'");
        // The only zoom 4 tile, at column 8 and XYZ row 5, spans longitudes 0 to 22.5 (8/16 and
        // 9/16 of 360, less 180) and Web Mercator latitudes of about 40.98 to 55.78.
        var covered = MapSources.CoverageOf(path);
        Assert.Equal(0, covered.West, 6);
        Assert.Equal(22.5, covered.East, 6);
        Assert.Equal(40.98, covered.South, 2);
        Assert.Equal(55.78, covered.North, 2);

        // A path that is no atlas is refused, and not made into an empty one.
        var missing = Path.Combine(Folder, "missing.mbtiles");
        Assert.ThrowsAny<Exception>(() => MapSources.Levels(missing));
        // Opening a missing path in SQLite can create the file, so the test also checks that none
        // was left behind.
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void OnlineTilesAlreadyCachedAreServedFromTheCache()
    {
        // The cache file path is the layer name, then zoom, column and row, matching the Tile(3,
        // 4, 2) request below.
        var cached = Path.Combine(Folder, "OpenStreetMap", "3", "4", "2.png");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllBytes(cached, [7, 8, 9]);

        var layer = MapSources.OpenStreetMap("UniGpx tests", Folder);

        Assert.Equal([7, 8, 9], layer.Source.Tile(3, 4, 2));
    }

    private static void Sql(string path, params string[] statements)
    {
        // With Pooling=False, disposing the connection closes the database file, so no pooled
        // handle keeps it open between calls or after the test.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        foreach (var statement in statements)
        {
            using var command = connection.CreateCommand();
            command.CommandText = statement;
            command.ExecuteNonQuery();
        }
    }
}
