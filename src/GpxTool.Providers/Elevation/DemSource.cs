using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GpxTool.Providers.Elevation;

/// <summary>A cut of a DEM on its own grid: the heights row by row from the north, and where
/// the first of them stands - what the slope needs to know its cells' size and put them back
/// on the map. A void is <see cref="double.NaN"/>.</summary>
public sealed record DemWindow(double[] Heights, int Columns, int Rows,
    double West, double North, double CellLongitude, double CellLatitude);

/// <summary>
/// One declared DEM: an SRTM <c>.hgt</c> tile, or a GDAL <c>.vrt</c> that lays several of them
/// side by side. Either way it is one grid of samples at equal steps of longitude and latitude,
/// so the point reads and the slope's windows do not care which it was.
/// </summary>
/// <remarks>The tiles are mapped, not read: a 1" tile is 25 MB and a mosaic of them many times
/// that, and the map asks for small windows of it at a time.</remarks>
public sealed class DemSource : IDisposable
{
    /// <summary>The SRTM's mark for a sample it has no height for.</summary>
    private const short Void = -32768;

    private readonly List<(Hgt Tile, int X, int Y)> _pieces = [];
    private readonly int _columns, _rows;
    private readonly double _west, _north, _cell;

    public DemSource(string path)
    {
        Name = Path.GetFileName(path);
        try
        {
            if (Path.GetExtension(path).Equals(".vrt", StringComparison.OrdinalIgnoreCase))
            {
                // Only the band's simple sources matter: each is a tile, and its DstRect says
                // where on the mosaic's grid it goes.
                var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
                var band = XDocument.Load(path).Root?.Element("VRTRasterBand")
                    ?? throw new InvalidDataException("no VRTRasterBand.");
                foreach (var source in band.Elements("SimpleSource"))
                {
                    var file = (string?)source.Element("SourceFilename") ?? throw new InvalidDataException("a source without a file name.");
                    var at = source.Element("DstRect");
                    _pieces.Add((new Hgt(Path.Combine(folder, file)),
                        (int?)at?.Attribute("xOff") ?? 0, (int?)at?.Attribute("yOff") ?? 0));
                }
                if (_pieces.Count == 0) throw new InvalidDataException("no SimpleSource.");
            }
            else
            {
                _pieces.Add((new Hgt(path), 0, 0));
            }
        }
        catch
        {
            Dispose();
            throw;
        }

        // The grid is the first tile's, moved back by its place on the mosaic.
        var (first, x, y) = _pieces[0];
        _cell = 1.0 / (first.Size - 1);
        _west = first.West - x * _cell;
        _north = first.South + 1 + y * _cell;
        _columns = _pieces.Max(p => p.X + p.Tile.Size);
        _rows = _pieces.Max(p => p.Y + p.Tile.Size);
    }

    /// <summary>The file's name, the way the log and the preview's sources name it.</summary>
    public string Name { get; }

    /// <summary>The grid's step in degrees, either way: a coarse view asks for every so many.</summary>
    public double Cell => _cell;

    /// <summary>What the grid covers, in degrees: where "centre on" takes the slope shading.</summary>
    public Map.Coverage Coverage => new(_west, _north - (_rows - 1) * _cell, _west + (_columns - 1) * _cell, _north);

    /// <summary>The height at a place, bilinear between the four samples round it; <c>null</c>
    /// outside the grid or where all four are void. A void corner leaves the others to share
    /// its weight, so a hole's rim still answers.</summary>
    public double? At(double latitude, double longitude)
    {
        var fx = (longitude - _west) / _cell;
        var fy = (_north - latitude) / _cell;
        if (fx < 0 || fy < 0 || fx > _columns - 1 || fy > _rows - 1) return null;

        var x = Math.Min((int)fx, _columns - 2);
        var y = Math.Min((int)fy, _rows - 2);
        double dx = fx - x, dy = fy - y, sum = 0, weights = 0;
        foreach (var (cx, cy, w) in new[] { (x, y, (1 - dx) * (1 - dy)), (x + 1, y, dx * (1 - dy)), (x, y + 1, (1 - dx) * dy), (x + 1, y + 1, dx * dy) })
        {
            if (Sample(cx, cy) is not { } h || w == 0) continue;
            sum += h * w;
            weights += w;
        }
        return weights > 0 ? sum / weights : null;
    }

    /// <summary>The samples over a box, every <paramref name="step"/>th of them, with one more
    /// all round so a slope at the box's edge has its neighbours; <c>null</c> where the grid
    /// does not reach the box at all.</summary>
    public DemWindow? Native(double west, double south, double east, double north, int step)
    {
        var x0 = Math.Max(0, (int)Math.Floor((west - _west) / _cell) - step);
        var x1 = Math.Min(_columns - 1, (int)Math.Ceiling((east - _west) / _cell) + step);
        var y0 = Math.Max(0, (int)Math.Floor((_north - north) / _cell) - step);
        var y1 = Math.Min(_rows - 1, (int)Math.Ceiling((_north - south) / _cell) + step);
        if (x0 > x1 || y0 > y1) return null;

        int columns = (x1 - x0) / step + 1, rows = (y1 - y0) / step + 1;
        var heights = new double[columns * rows];
        Array.Fill(heights, double.NaN);

        // Each tile fills the part of the window it holds, a row of it at a time.
        foreach (var (tile, px, py) in _pieces)
        {
            for (var r = 0; r < rows; r++)
            {
                var ty = y0 + r * step - py;
                if (ty < 0 || ty >= tile.Size || px + tile.Size <= x0) continue;
                var first = Math.Max(0, (px - x0 + step - 1) / step);
                var last = Math.Min(columns - 1, (px + tile.Size - 1 - x0) / step);
                if (first > last) continue;
                var row = tile.Row(ty, x0 + first * step - px, (last - first) * step + 1);
                for (var c = first; c <= last; c++)
                {
                    var h = row[(c - first) * step];
                    if (h != Void) heights[r * columns + c] = h;
                }
            }
        }
        return new DemWindow(heights, columns, rows, _west + x0 * _cell, _north - y0 * _cell, _cell * step, _cell * step);
    }

    private double? Sample(int x, int y)
    {
        foreach (var (tile, px, py) in _pieces)
        {
            if (x < px || y < py || x >= px + tile.Size || y >= py + tile.Size) continue;
            var h = tile.Row(y - py, x - px, 1)[0];
            return h == Void ? null : h;
        }
        return null;
    }

    public void Dispose()
    {
        foreach (var piece in _pieces) piece.Tile.Dispose();
    }

    /// <summary>One SRTM tile: a square of big-endian 16-bit heights, rows from the north,
    /// placed by its name - the south-west corner, like <c>N47E011</c>.</summary>
    private sealed class Hgt : IDisposable
    {
        private readonly MemoryMappedFile _file;
        private readonly MemoryMappedViewAccessor _view;

        public Hgt(string path)
        {
            var corner = Regex.Match(Path.GetFileName(path), @"^([NS])(\d{2})([EW])(\d{3})", RegexOptions.IgnoreCase);
            if (!corner.Success) throw new InvalidDataException(Path.GetFileName(path) + " is not named like N47E011.hgt.");
            South = int.Parse(corner.Groups[2].Value) * (corner.Groups[1].Value is "S" or "s" ? -1 : 1);
            West = int.Parse(corner.Groups[4].Value) * (corner.Groups[3].Value is "W" or "w" ? -1 : 1);

            var length = new FileInfo(path).Length;
            Size = (int)Math.Sqrt(length / 2);
            if (Size < 2 || 2L * Size * Size != length) throw new InvalidDataException(Path.GetFileName(path) + " is not a square of heights.");
            _file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            _view = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        }

        public int South { get; }
        public int West { get; }

        /// <summary>Samples a side: 3601 for 1", 1201 for 3".</summary>
        public int Size { get; }

        public short[] Row(int y, int x, int count)
        {
            var row = new short[count];
            _view.ReadArray(2L * ((long)y * Size + x), row, 0, count);
            if (BitConverter.IsLittleEndian) BinaryPrimitives.ReverseEndianness(row, row);
            return row;
        }

        public void Dispose()
        {
            _view.Dispose();
            _file.Dispose();
        }
    }
}
