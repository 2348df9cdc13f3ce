// Stands in for Mapsui's TileLayer: Mapsui is not served by any registry here.
using Mapsui.Layers;
using SkiaSharp;

namespace Mapsui.Tiling.Layers;

/// <summary>A raster map cut in 256-pixel web Mercator tiles (XYZ, row 0 at the top). It draws the tiles
/// of the level nearest the view's scale; the tiles are asked of the source off the UI thread, a few at a
/// time, and kept in memory - between <paramref name="minTiles"/> and <paramref name="maxTiles"/> of
/// them - so that panning back costs nothing. Until a tile is there, the nearest coarser one held stands
/// in for it, scaled.</summary>
public sealed class TileLayer(ITileSource source, int minTiles, int maxTiles) : BaseLayer
{
    private const double World = 2 * Math.PI * 6378137;
    private const int MaxLevel = 30;

    private readonly Dictionary<(int Zoom, int Column, int Row), Tile> _tiles = new();
    private readonly SemaphoreSlim _fetching = new(4);
    private long _frame;

    public ITileSource Source => source;

    /// <summary>The levels the source has, when it has only some (an atlas); null when it has them all.</summary>
    public IReadOnlyList<int>? Levels { get; init; }

    /// <summary>Draws what is held for the view and asks for what is not; <paramref name="repaint"/> is
    /// called, off the UI thread, whenever a tile arrives.</summary>
    internal void Draw(SKCanvas canvas, Viewport viewport, Action repaint)
    {
        var wanted = Math.Log2(Navigator.WorldResolution / viewport.Resolution);
        var zoom = Levels is { Count: > 0 } levels
            ? levels.MinBy(z => Math.Abs(z - wanted))
            : Math.Clamp((int)Math.Round(wanted), 0, MaxLevel);
        var count = 1 << zoom;
        var size = World / count;
        var extent = viewport.ToExtent();
        int Index(double metres) => Math.Clamp((int)Math.Floor(metres / size), 0, count - 1);
        int left = Index(extent.MinX + World / 2), right = Index(extent.MaxX + World / 2);
        int top = Index(World / 2 - extent.MaxY), bottom = Index(World / 2 - extent.MinY);
        if ((long)(right - left + 1) * (bottom - top + 1) > maxTiles) return;

        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Opacity * 255)), FilterQuality = SKFilterQuality.Medium };
        lock (_tiles)
        {
            _frame++;
            for (var column = left; column <= right; column++)
                for (var row = top; row <= bottom; row++)
                {
                    var west = column * size - World / 2;
                    var north = World / 2 - row * size;
                    var corner = viewport.WorldToScreen(west, north);
                    var far = viewport.WorldToScreen(west + size, north - size);
                    var onScreen = new SKRect((float)corner.X, (float)corner.Y, (float)far.X, (float)far.Y);
                    if (Held(zoom, column, row, repaint) is { } image)
                    {
                        canvas.DrawImage(image, onScreen, paint);
                        continue;
                    }
                    for (var up = 1; up <= Math.Min(zoom, 8); up++)
                    {
                        if (!_tiles.TryGetValue((zoom - up, column >> up, row >> up), out var coarse) || coarse.Image is not { } stand) continue;
                        coarse.Frame = _frame;
                        var part = (float)stand.Width / (1 << up);
                        var x = (column - (column >> up << up)) * part;
                        var y = (row - (row >> up << up)) * part;
                        canvas.DrawImage(stand, new SKRect(x, y, x + part, y + part), onScreen, paint);
                        break;
                    }
                }
            if (_tiles.Count > maxTiles) Forget();
        }
    }

    /// <summary>The tile's image when it has come, starting the fetch the first time it is wanted.</summary>
    private SKImage? Held(int zoom, int column, int row, Action repaint)
    {
        if (!_tiles.TryGetValue((zoom, column, row), out var tile))
        {
            _tiles[(zoom, column, row)] = tile = new Tile();
            _ = Task.Run(async () =>
            {
                SKImage? image = null;
                await _fetching.WaitAsync();
                try
                {
                    if (source.Tile(zoom, column, row) is { } encoded && SKBitmap.Decode(encoded) is { } bitmap)
                        using (bitmap)
                            image = SKImage.FromBitmap(bitmap);
                }
                catch (Exception)
                {
                    // A source that fails has no tile here; it is not asked again while this one is held.
                }
                finally
                {
                    _fetching.Release();
                }
                lock (_tiles) tile.Image = image;
                repaint();
            });
        }
        tile.Frame = _frame;
        return tile.Image;
    }

    /// <summary>Drops the tiles least lately drawn down to the lower bound.</summary>
    private void Forget()
    {
        foreach (var (key, tile) in _tiles.OrderBy(t => t.Value.Frame).Take(_tiles.Count - minTiles).ToList())
        {
            _tiles.Remove(key);
            tile.Image?.Dispose();
        }
    }

    private sealed class Tile
    {
        public SKImage? Image;
        public long Frame;
    }
}
