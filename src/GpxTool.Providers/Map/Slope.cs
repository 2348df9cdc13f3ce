using GpxTool.Providers.Elevation;

namespace GpxTool.Providers.Map;

/// <summary>
/// The slope under the map: the DEM's heights turned into gradients on the DEM's own grid, then
/// laid onto the tile's pixels. The gradient is worked out before the resampling, not after, so a
/// zoomed-in tile shows the DEM's slope smoothed rather than the slope of a smoothed DEM.
/// </summary>
public static class Slope
{
    /// <summary>How long a degree of longitude and one of latitude are, in metres, at a latitude:
    /// the DEM's cells are degrees, the gradient wants metres.</summary>
    public static (double Longitude, double Latitude) MetresPerDegree(double latitude)
    {
        var degree = Core.Geo.EarthRadius * Math.PI / 180;
        return (degree * Math.Cos(latitude * Math.PI / 180), degree);
    }

    /// <summary>The gradient in percent at each sample of a grid, from its neighbours either side
    /// (only the one there is at an edge). A void or a void neighbour gives <see cref="double.NaN"/>.</summary>
    public static double[] Percent(double[] heights, int columns, int rows, double cellWidth, double cellHeight)
    {
        var percent = new double[heights.Length];
        for (var y = 0; y < rows; y++)
        {
            int up = Math.Max(y - 1, 0), down = Math.Min(y + 1, rows - 1);
            for (var x = 0; x < columns; x++)
            {
                int left = Math.Max(x - 1, 0), right = Math.Min(x + 1, columns - 1);
                var dx = right == left ? 0 : (heights[y * columns + right] - heights[y * columns + left]) / ((right - left) * cellWidth);
                var dy = down == up ? 0 : (heights[down * columns + x] - heights[up * columns + x]) / ((down - up) * cellHeight);
                percent[y * columns + x] = double.IsNaN(heights[y * columns + x]) ? double.NaN : 100 * Math.Sqrt(dx * dx + dy * dy);
            }
        }
        return percent;
    }

    /// <summary>A grid's values at the pixels of a map tile over the box, row by row from the
    /// north, bilinear between the grid's samples; <see cref="double.NaN"/> off the grid. The tile
    /// is web Mercator, so its rows are spaced in Mercator, not in degrees.</summary>
    public static double[] Resample(double[] values, DemWindow window, double west, double south, double east, double north,
        int width, int height)
    {
        var pixels = new double[width * height];
        double top = Mercator(north), bottom = Mercator(south);
        for (var j = 0; j < height; j++)
        {
            var latitude = Math.Atan(Math.Sinh(top + (j + 0.5) / height * (bottom - top))) * 180 / Math.PI;
            var fy = (window.North - latitude) / window.CellLatitude;
            for (var i = 0; i < width; i++)
            {
                var fx = (west + (i + 0.5) / width * (east - west) - window.West) / window.CellLongitude;
                pixels[j * width + i] = Bilinear(values, window.Columns, window.Rows, fx, fy);
            }
        }
        return pixels;
    }

    private static double Bilinear(double[] values, int columns, int rows, double fx, double fy)
    {
        if (fx < 0 || fy < 0 || fx > columns - 1 || fy > rows - 1) return double.NaN;
        int x = Math.Min((int)fx, Math.Max(columns - 2, 0)), y = Math.Min((int)fy, Math.Max(rows - 2, 0));
        int x1 = Math.Min(x + 1, columns - 1), y1 = Math.Min(y + 1, rows - 1);
        double dx = fx - x, dy = fy - y;
        return (values[y * columns + x] * (1 - dx) + values[y * columns + x1] * dx) * (1 - dy)
             + (values[y1 * columns + x] * (1 - dx) + values[y1 * columns + x1] * dx) * dy;
    }

    private static double Mercator(double latitude) => Math.Log(Math.Tan(Math.PI / 4 + latitude * Math.PI / 360));
}
