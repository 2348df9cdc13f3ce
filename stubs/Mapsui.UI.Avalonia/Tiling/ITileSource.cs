// Stands in for Mapsui's tile sources: Mapsui is not served by any registry here.
namespace Mapsui.Tiling;

/// <summary>Where a <see cref="Layers.TileLayer"/> gets its tiles: the encoded image (PNG, JPEG)
/// of one tile of the XYZ (web Mercator, row 0 at the top) scheme, or <c>null</c> where the
/// source has none. Called off the UI thread; the layer keeps what it gets.</summary>
public interface ITileSource
{
    byte[]? Tile(int zoom, int column, int row);
}
