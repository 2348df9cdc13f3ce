using Mapsui;
using System;
using System.Collections.Generic;
using System.Linq;


namespace GpxTool.Shell.Views;

/// Whether a map line reaches into a view: one of its points lies in it, or one of its segments crosses it.
public static class OnScreen
{
    public static bool Touches(IReadOnlyList<MPoint> line, MRect view)
    {
        if (line.Any(view.Contains))
            return true;
        for (int i = 0; i + 1 < line.Count; i++)
            if (Crosses(line[i], line[i + 1], view))
                return true;
        return false;
    }

    /// Whether a map segment crosses the view: its bounding box overlaps the view, and the view's four corners do not all lie on one side of its line.
    private static bool Crosses(MPoint a, MPoint b, MRect view)
    {
        double Side(double x, double y) => ((b.X - a.X) * (y - a.Y)) - ((b.Y - a.Y) * (x - a.X));
        // The box checks are needed because the side test alone sees the infinite line, so a
        // segment stopping short of the view would count.
        if (Math.Max(a.X, b.X) < view.MinX || Math.Min(a.X, b.X) > view.MaxX)
            return false;
        if (Math.Max(a.Y, b.Y) < view.MinY || Math.Min(a.Y, b.Y) > view.MaxY)
            return false;
        double[] sides = [Side(view.MinX, view.MinY), Side(view.MaxX, view.MinY), Side(view.MinX, view.MaxY), Side(view.MaxX, view.MaxY)];
        // A corner exactly on the line (side zero) counts. E.g. a=(0,0), b=(10,0), view y from -1
        // to 1: sides -10 and 10.
        return sides.Min() <= 0 && sides.Max() >= 0;
    }
}
