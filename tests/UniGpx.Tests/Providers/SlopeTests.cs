using GpxTool.Providers.Elevation;
using GpxTool.Providers.Map;
using SkiaSharp;

namespace GpxTool.Tests.Providers;

public class SlopeTests
{
    private static readonly double[] Breakpoints = [2, 6, 10, 15, 25];

    [Fact]
    public void PercentIsTakenOnTheGridThenLaidOnTheTilesPixels()
    {
        // A plane rising 10 m a cell eastwards on 100 m cells, with a void in its middle.
        var heights = new double[5 * 5];
        // The height is 10 × column, so 10 m over 100 m cells is a 10 % slope.
        for (var i = 0; i < heights.Length; i++) heights[i] = 10 * (i % 5);
        heights[12] = double.NaN;

        var percent = Slope.Percent(heights, 5, 5, 100, 100);
        Assert.Equal(10, percent[0], 9);                // the edge, from its one neighbour
        Assert.Equal(10, percent[6], 9);
        // Cell 11 is NaN because its eastern neighbour, 12, is the void.
        Assert.True(double.IsNaN(percent[12]) && double.IsNaN(percent[11]));

        // At 60° a degree of longitude is cos 60° = half a degree of latitude.
        var (lon, lat) = Slope.MetresPerDegree(60);
        Assert.Equal(0.5, lon / lat, 6);

        // Cells of 0.01 degree from 11.00 E, 47.04 N; the box's west half is off the grid.
        var window = new DemWindow(heights, 5, 5, 11, 47.04, 0.01, 0.01);
        // Eight pixels over 0.08° give 0.01° each, so the first four pixels fall west of 11.00 E.
        var pixels = Slope.Resample(percent, window, 10.96, 47.0, 11.04, 47.04, 8, 4);
        Assert.True(double.IsNaN(pixels[0]));
        Assert.Equal(10, pixels[7], 9);
        Assert.Equal(8 * 4, pixels.Length);
    }

    [Fact]
    public void ATileIsAPngInTheBandsColoursAndNothingWithoutADem()
    {
        (double West, double South, double East, double North) asked = default;
        var tiles = new SlopeTileSource((box, width, height) =>
        {
            // The box asked for is kept so the tile's bounds can be checked.
            asked = box;
            return box.West < 0 ? null : Enumerable.Range(0, width * height).Select(i => i < width ? double.NaN : 12.0).ToArray();
        }, Breakpoints);

        // At zoom 1, x = 0 is the western half, starting at −180, and no heights come back there.
        Assert.Null(tiles.Tile(1, 0, 0));
        Assert.Equal((-180, 0), (asked.West, asked.South));
        // 85.0511 is the Web Mercator latitude limit.
        Assert.Equal(85.0511, asked.North, 4);

        using var image = SKBitmap.Decode(tiles.Tile(1, 1, 1));
        Assert.Equal(256, image.Width);
        // The first row gets NaN, so its pixels are transparent.
        Assert.Equal(0, image.GetPixel(5, 0).Alpha);
        // 12 % lies between 10 and 15, which is band 3 of these breakpoints.
        Assert.Equal(SlopeTileSource.Colours[3], image.GetPixel(5, 1));
        // A band begins at its breakpoint.
        Assert.Equal(1, SlopeTileSource.Band(2, Breakpoints));
    }
}
