using Mapsui.Tiling;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// The slope shading's tiles: each pixel painted in the colour of the band its gradient falls in.
/// The gradients come from the callback - the window's DEMs, cut and resampled to the tile - so
/// this knows nothing of files, only of bands and colours.
/// </summary>
/// <param name="slopes">The gradient in percent at each pixel of a tile over a box, row by row from
/// the north, <see cref="double.NaN"/> where nothing is known; <c>null</c> where no DEM covers it.</param>
/// <param name="breakpoints">Where each band after the first begins, in percent, rising.</param>
public sealed class SlopeTileSource(
    Func<(double West, double South, double East, double North), int, int, double[]?> slopes,
    IReadOnlyList<double> breakpoints) : ITileSource
{
    private const int Size = 256;

    /// <summary>One colour per band, flat to pushing: the map, its legend and the profile all
    /// paint from here, so a band reads the same everywhere. Flat is see-through on the map -
    /// level ground needs no shade - but keeps a hue for the profile, which sets its own alpha.</summary>
    public static IReadOnlyList<SKColor> Colours { get; } =
    [
        new(0x4C, 0xAF, 0x50, 0x00),
        new(0xCD, 0xDC, 0x39),
        new(0xFF, 0xEB, 0x3B),
        new(0xFF, 0x98, 0x00),
        new(0xF4, 0x43, 0x36),
        new(0x9C, 0x27, 0xB0),
    ];

    /// <summary>Which band a gradient falls in: how many breakpoints it has reached.</summary>
    public static int Band(double gradient, IReadOnlyList<double> breakpoints) => breakpoints.Count(b => gradient >= b);

    public byte[]? Tile(int zoom, int column, int row)
    {
        double tiles = 1 << zoom;
        var box = (West: column / tiles * 360 - 180, South: MapSources.Latitude(row + 1, tiles),
            East: (column + 1) / tiles * 360 - 180, North: MapSources.Latitude(row, tiles));
        if (slopes(box, Size, Size) is not { } gradients) return null;

        var pixels = new SKColor[Size * Size];
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = double.IsNaN(gradients[i]) ? SKColors.Transparent
                : Colours[Math.Min(Band(gradients[i], breakpoints), Colours.Count - 1)];
        }
        using var bitmap = new SKBitmap(Size, Size, SKColorType.Rgba8888, SKAlphaType.Unpremul) { Pixels = pixels };
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
