/*
 * Builds synthetic 3-arc-second SRTM tiles whose heights climb one metre per column eastwards and
 * checks the elevation providers against them. Dems() writes a lone tile and a VRT mosaic of two
 * tiles into the test's own temporary folder. The tests then use those files in three ways:
 * DemSource does point lookups and native windows, an ElevationResolver chains two sources for
 * preview and apply, and OnlineTiles runs with an injected downloader. Since every height is floor
 * plus column, each expected value follows from a longitude alone.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using GpxTool.Core;
using GpxTool.Providers.Elevation;

namespace GpxTool.Tests.Providers;

/// <summary>
/// Inherits a fresh temporary folder per test, deleted when the test ends.
/// </summary>
public sealed class ElevationTests : TempFolder
{
    /// <summary>
    /// Samples per tile side: a degree split into 1200 cells of 1/1200 degree, so neighbouring
    /// tiles repeat each other's edge row or column.
    /// </summary>
    private const int Size = 1201;

    /// <summary>A 3" SRTM tile rising a metre a sample eastwards from <paramref name="floor"/>,
    /// void at its north-west corner.</summary>
    private static byte[] Tile(int floor)
    {
        // Two bytes per sample, rows running north to south and each row west to east.
        var bytes = new byte[2 * Size * Size];
        // Sample i sits in column i % 1201 and holds floor plus that column, so Tile(1000) reads
        // 1600 at column 600; sample 0, the north-west corner, holds the void value -32768.
        for (var i = 0; i < Size * Size; i++)
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(2 * i), (short)(i == 0 ? -32768 : floor + i % Size));
        return bytes;
    }

    /// <summary>
    /// Writes raw bytes into the folder itself; unlike the base class's text overload it creates no
    /// subfolders.
    /// </summary>
    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>N47E011 alone, and a GDAL mosaic of it and N47E012 side by side on one grid,
    /// sharing the column where they meet.</summary>
    private (string Hgt, string Vrt) Dems()
    {
        // The second floor, 1000 + 1200 = 2200, equals the first tile's easternmost column, so the
        // shared column agrees and heights keep rising one per sample across both.
        var hgt = Write("N47E011.hgt", Tile(1000));
        Write("N47E012.hgt", Tile(1000 + Size - 1));
        var vrt = Path.Combine(Folder, "both.vrt");
        // The mosaic is 2 * 1201 - 1 = 2401 columns wide and places the second tile at column
        // 1200, so the two overlap by exactly the shared column.
        File.WriteAllText(vrt, $"""
            <VRTDataset rasterXSize="{2 * Size - 1}" rasterYSize="{Size}">
              <VRTRasterBand dataType="Int16" band="1">
                <SimpleSource><SourceFilename relativeToVRT="1">N47E011.hgt</SourceFilename>
                  <DstRect xOff="0" yOff="0" xSize="{Size}" ySize="{Size}"/></SimpleSource>
                <SimpleSource><SourceFilename relativeToVRT="1">N47E012.hgt</SourceFilename>
                  <DstRect xOff="{Size - 1}" yOff="0" xSize="{Size}" ySize="{Size}"/></SimpleSource>
              </VRTRasterBand>
            </VRTDataset>
            """);
        return (hgt, vrt);
    }

    [Fact]
    public void AnHgtAnswersBilinearlyInsideItsDegreeAndNotOverAVoid()
    {
        using var dem = new DemSource(Dems().Hgt);

        Assert.Equal("N47E011.hgt", dem.Name);
        // Longitude 11.5 is column 600, giving 1000 + 600; at 11 + 600.5/1200 the lookup falls
        // halfway between columns 600 and 601 and interpolates to 1600.5.
        Assert.Equal(1600, dem.At(47.5, 11.5)!.Value, 6);
        Assert.Equal(1600.5, dem.At(47.3, 11 + 600.5 / 1200)!.Value, 6);
        Assert.Null(dem.At(48, 11));                        // the void, with no weight elsewhere
        Assert.Equal(1001, dem.At(48, 11 + 1.0 / 1200)!.Value, 6);
        // Latitude 46.9 lies south of the N47 degree, so the lone tile has no answer.
        Assert.Null(dem.At(46.9, 11.5));

        // With a last argument of 1 the window keeps the tile's own 1/1200-degree cells; the
        // mosaic test shows 2 taking every second sample.
        var window = dem.Native(11.1, 47.1, 11.2, 47.2, 1)!;
        Assert.Equal(1.0 / 1200, window.CellLongitude, 12);
        Assert.Equal(1000 + (window.West - 11) * 1200, window.Heights[0], 6);
        Assert.Equal(window.Heights[0] + 1, window.Heights[1]);
        // The window may reach past the box on every side, but it must cover the box.
        Assert.True(window.West <= 11.1 && window.West + (window.Columns - 1) * window.CellLongitude >= 11.2);
        Assert.True(window.North >= 47.2 && window.North - (window.Rows - 1) * window.CellLatitude <= 47.1);
        Assert.Null(dem.Native(12.1, 47.1, 12.2, 47.2, 1));

        // A file of the wrong length is refused, and so is a full-size tile whose name gives no
        // degree corner.
        Assert.Throws<InvalidDataException>(() => new DemSource(Write("N47E013.hgt", new byte[10])));
        Assert.Throws<InvalidDataException>(() => new DemSource(Write("alps.hgt", Tile(0))));
    }

    [Fact]
    public void AVrtLaysItsTilesOnOneGrid()
    {
        using var dem = new DemSource(Dems().Vrt);

        // Mosaic column 1800 is column 600 of the second tile: 2200 + 600 = 2800, the same as 1000
        // + 1800 on one continuous grid.
        Assert.Equal(2800, dem.At(47.5, 12.5)!.Value, 6);
        // The box straddles the seam at 12 degrees, so a step of exactly 2 between every
        // neighbouring column shows no jump or repeat where the tiles meet.
        var window = dem.Native(11.99, 47.5, 12.01, 47.51, 2)!;
        var row = window.Heights.Take(window.Columns).ToArray();
        Assert.All(row.Zip(row.Skip(1)), pair => Assert.Equal(2, pair.Second - pair.First));
        Assert.Equal(2 / 1200.0, window.CellLongitude, 12);
    }

    [Fact]
    public void TheResolverPreviewsFromTheFirstSourceThatAnswersAndApplies()
    {
        var (hgt, vrt) = Dems();
        using var first = new DemSource(hgt);
        using var second = new DemSource(vrt);
        var resolver = new ElevationResolver([first, second]);
        var track = new Track("t", [new TrackPoint(47.5, 11.5, 0), new TrackPoint(47.5, 12.5, 0), new TrackPoint(10, 10, 3)]);

        // The first point is answered by the lone tile; the second is answered only by the mosaic,
        // because 12.5 E lies outside N47E011; the third is answered by neither and keeps its 3 m.
        var change = resolver.Preview(track, null, 5);
        Assert.Equal((2, 1), (change.Resolved, change.Unresolved));
        Assert.Equal(new Dictionary<string, int> { ["N47E011.hgt"] = 1, ["both.vrt"] = 1 }, change.Sources);
        Assert.Equal([1600, 2800, 3], change.Points.Select(p => p.Elevation!.Value));
        Assert.Equal(0, change.Before.Ascent);
        // The only climb after resolving is 1600 to 2800.
        Assert.Equal(1200, change.After.Ascent);
        Assert.Equal(0, track[0].Elevation);                // a preview writes nothing

        // Restricted to point 1, only that point resolves, and Apply then writes its 2800 and
        // leaves the others untouched.
        var ofSelection = resolver.Preview(track, Selection.At(1), 5);
        Assert.Equal((1, 0), (ofSelection.Resolved, ofSelection.Unresolved));
        ElevationResolver.Apply(track, ofSelection);
        Assert.Equal([0, 2800, 3], track.Points.Select(p => p.Elevation!.Value));
        Assert.Equal(1600, resolver.At(47.5, 11.5)!.Value, 6);
    }

    [Fact]
    public async Task OnlineTilesAreNamedByCornerAndFetchedUnpacked()
    {
        // Names come from the south-west corner of each point's degree, so negative coordinates
        // round down: -0.5 falls in S01W001 and -33.9 in S34. The two points inside N47E011 give
        // one name.
        Assert.Equal(["N47E011", "S01W001", "S34E151"],
            OnlineTiles.Under([(47.5, 11.2), (47.9, 11.8), (-0.5, -0.5), (-33.9, 151.2)]));

        var folder = Path.Combine(Folder, "skadi");
        var asked = new List<string>();
        // Stands in for the network: records each requested name, returns nothing for southern
        // names, and otherwise hands back a gzip-compressed tile.
        var tiles = new OnlineTiles(folder, (name, cancel) =>
        {
            asked.Add(name);
            if (name.StartsWith('S')) return Task.FromResult<Stream?>(null);      // the sea
            var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) gzip.Write(Tile(500));
            packed.Position = 0;
            return Task.FromResult<Stream?>(packed);
        });

        // Nothing is cached yet, so both names are missing.
        var missing = tiles.Missing(["N47E011", "S01W001"]);
        Assert.Equal(["N47E011", "S01W001"], missing);
        foreach (var name in missing) await tiles.Fetch(name, CancellationToken.None);

        // Only the tile that came back is on disk, unpacked under its .hgt name, so the sea tile
        // is still reported missing.
        Assert.Equal([Path.Combine(folder, "N47E011.hgt")], OnlineTiles.CachedIn(folder));
        Assert.Equal(["S01W001"], tiles.Missing(["N47E011", "S01W001"]));

        // A cancelled download leaves no part of a tile behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => tiles.Fetch("N48E011", new CancellationToken(true)));
        // The folder still holds only the one earlier tile.
        Assert.Single(Directory.EnumerateFiles(folder));
    }
}
