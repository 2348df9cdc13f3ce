using Mapsui;
using Mapsui.Layers;
using Mapsui.UI.Avalonia;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// How one line or set of marks is drawn on the map. A value, not a shared object: the map takes one
/// of the named styles and changes its own copy (a track's colour, the dots when zoomed in).
/// </summary>
public struct TrackStyle
{
    public SKColor Colour { get; set; }

    /// <summary>The line's width in pixels; 0 draws no line, only the points.</summary>
    public float Width { get; set; }

    /// <summary>A dot on every point, in pixels; 0 draws none.</summary>
    public float PointRadius { get; set; }

    /// <summary>Pixels between the arrows that show the way the track runs; 0 draws none.</summary>
    public float ArrowSpacing { get; set; }

    public bool Dashed { get; set; }

    /// <summary>A track; the map gives it the track's own colour.</summary>
    public static TrackStyle Default => new() { Colour = new SKColor(51, 142, 224), Width = 3 };

    /// <summary>The selection while the map holds the focus.</summary>
    public static TrackStyle Selected => new() { Colour = new SKColor(255, 196, 0), Width = 5 };

    /// <summary>The selection while the focus is elsewhere: the same, paler.</summary>
    public static TrackStyle Echo => new() { Colour = new SKColor(255, 196, 0, 130), Width = 5 };

    /// <summary>A track that is not the one in solo, nor of its family.</summary>
    public static TrackStyle Greyed => new() { Colour = new SKColor(128, 128, 128, 110), Width = 3 };

    /// <summary>Points lying on top of one another.</summary>
    public static TrackStyle Stack => new() { Colour = new SKColor(156, 39, 176, 170), PointRadius = 7 };

    public static TrackStyle Start => new() { Colour = new SKColor(44, 160, 44), PointRadius = 6 };

    public static TrackStyle Finish => new() { Colour = new SKColor(214, 40, 40), PointRadius = 6 };

    /// <summary>The point in solo after which a click adds.</summary>
    public static TrackStyle Caret => new() { Colour = new SKColor(20, 20, 20), PointRadius = 7 };

    /// <summary>A stroke being drawn, from the caret.</summary>
    public static TrackStyle Freehand => new() { Colour = new SKColor(20, 20, 20, 200), Width = 2 };

    /// <summary>The points a right-drag is about to remove.</summary>
    public static TrackStyle Erasing => new() { Colour = new SKColor(230, 0, 0, 210), PointRadius = 6 };

    /// <summary>From a loose variant end to the spine point it was linked to.</summary>
    public static TrackStyle BrokenLink => new() { Colour = new SKColor(214, 40, 40), Width = 2, Dashed = true };

    /// <summary>Where a variant leaves or joins its spine.</summary>
    public static TrackStyle Junction => new() { Colour = new SKColor(40, 40, 40), PointRadius = 5 };

    public static TrackStyle BrokenJunction => new() { Colour = new SKColor(214, 40, 40), PointRadius = 6 };

    /// <summary>From the variant end being attached to where it would land.</summary>
    public static TrackStyle Attaching => new() { Colour = new SKColor(255, 140, 0), Width = 2, Dashed = true };

    /// <summary>The point the profile or the pointer is on.</summary>
    public static TrackStyle Hover => new() { Colour = new SKColor(20, 20, 20, 200), PointRadius = 6 };
}

/// <summary>One track, or marks along one, in web Mercator, drawn by the window's <see cref="SkiaTrackRenderer"/>.</summary>
public sealed class TrackLayer : BaseLayer
{
    public TrackLayer(string name, IReadOnlyList<MPoint> points, TrackStyle style)
    {
        Name = name;
        Points = points;
        Style = style;
    }

    public IReadOnlyList<MPoint> Points { get; }

    public TrackStyle Style { get; }

    /// <summary>For each point, how far it has faded from the caret: 0 drawn in full, 1 faded; null for none.</summary>
    public float[]? Fade { get; init; }

    /// <summary>Has the map control draw every track layer with this renderer.</summary>
    public static void Register(SkiaTrackRenderer renderer) =>
        MapControl.RegisterLayerRenderer<TrackLayer>(renderer.Draw);
}
