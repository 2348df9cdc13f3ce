using Mapsui;
using Mapsui.Layers;
using Mapsui.UI.Avalonia;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>How waypoints are drawn. A value: the map changes its own copy (the selected one larger,
/// in the accent, without its name).</summary>
public struct WaypointStyle
{
    public SKColor Colour { get; set; }

    /// <summary>The icon's width in pixels; the icon is centred on the waypoint.</summary>
    public float Size { get; set; }

    /// <summary>The names beside the icons.</summary>
    public bool Labels { get; set; }

    /// <summary>Off while the map is panned: the edges need not be smooth for a picture that moves.</summary>
    public bool Antialias { get; set; }

    public static WaypointStyle Default => new() { Colour = new SKColor(200, 40, 40), Size = 22, Labels = true, Antialias = true };
}

/// <summary>One waypoint as the map draws it: where, its name (none for a bare marker) and its icon.</summary>
public sealed record MapWaypoint(MPoint Point, string? Name, SKPath Icon);

/// <summary>The icons of the symbols a waypoint can be given, drawn in a 24-unit box around the waypoint.</summary>
public static class WaypointIcons
{
    private static readonly SKPath Flag = SKPath.ParseSvgPathData("M-8,-11 H-5 V11 H-8 Z M-5,-11 L9,-6 L-5,-1 Z");
    private static readonly SKPath Pin = SKPath.ParseSvgPathData("M0,-10 L10,0 L0,10 L-10,0 Z");
    private static readonly SKPath House = SKPath.ParseSvgPathData("M0,-11 L11,0 H7 V10 H-7 V0 H-11 Z");
    private static readonly SKPath Cutlery = SKPath.ParseSvgPathData(
        "M3,-11 C8,-8 8,-2 6,0 V11 H3 Z M-9,-11 H-7.5 V-4 H-6.5 V-11 H-5 V-4 H-4 V-11 H-2.5 V-2 C-2.5,0 -3.5,0 -4,0 V11 H-7 V0 C-8,0 -9,-1 -9,-2 Z");
    private static readonly SKPath Parking = Parked();

    /// <summary>The icon of a symbol, as the picker names them; none shows the first (the flag), as the
    /// picker does, and one it does not know the plain waypoint.</summary>
    public static SKPath For(string? symbol) => symbol?.Trim().ToLowerInvariant() switch
    {
        null or "flag" => Flag,
        "parking area" => Parking,
        "residence" => House,
        "restaurant" => Cutlery,
        _ => Pin,
    };

    /// <summary>A square with a P cut out of it.</summary>
    private static SKPath Parked()
    {
        var path = SKPath.ParseSvgPathData("M-10,-10 H10 V10 H-10 Z M-4,-7 H2 A4,4 0 0 1 2,2 H-1 V7 H-4 Z M-1,-4 V-1 H2 A1.5,1.5 0 0 0 2,-4 Z");
        path.FillType = SKPathFillType.EvenOdd;
        return path;
    }
}

/// <summary>The waypoints of one file (or a single marker) over the tracks.</summary>
public sealed class WaypointLayer : BaseLayer
{
    private const float LabelSize = 12;

    public WaypointLayer(string name, IReadOnlyList<MapWaypoint> waypoints, WaypointStyle style)
    {
        Name = name;
        Waypoints = waypoints;
        Style = style;
    }

    public IReadOnlyList<MapWaypoint> Waypoints { get; }

    public WaypointStyle Style { get; }

    /// <summary>Has the map control draw every waypoint layer.</summary>
    public static void Register() => MapControl.RegisterLayerRenderer<WaypointLayer>(Draw);

    private static void Draw(SKCanvas canvas, Viewport viewport, WaypointLayer layer)
    {
        var style = layer.Style;
        var scale = style.Size / 24;
        using var fill = new SKPaint { IsAntialias = style.Antialias, Color = style.Colour };
        using var rim = new SKPaint { IsAntialias = style.Antialias, Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f / scale };
        using var font = new SKFont(SKTypeface.Default, LabelSize);
        using var halo = new SKPaint { IsAntialias = style.Antialias, Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 3 };
        using var ink = new SKPaint { IsAntialias = style.Antialias, Color = new SKColor(30, 30, 30) };
        foreach (var waypoint in layer.Waypoints)
        {
            var at = viewport.WorldToScreen(waypoint.Point.X, waypoint.Point.Y);
            canvas.Save();
            canvas.Translate((float)at.X, (float)at.Y);
            canvas.Scale(scale);
            canvas.DrawPath(waypoint.Icon, fill);
            canvas.DrawPath(waypoint.Icon, rim);
            canvas.Restore();
            if (!style.Labels || string.IsNullOrEmpty(waypoint.Name)) continue;
            var x = (float)at.X + style.Size * 0.6f;
            var y = (float)at.Y + LabelSize / 3;
            canvas.DrawText(waypoint.Name, x, y, font, halo);
            canvas.DrawText(waypoint.Name, x, y, font, ink);
        }
    }
}
