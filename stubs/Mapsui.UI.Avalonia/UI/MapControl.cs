// Stands in for Mapsui.UI.Avalonia's MapControl: Mapsui is not served by any registry here.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using SkiaSharp;

namespace Mapsui.UI.Avalonia;

/// <summary>Shows one <see cref="Map"/>: every enabled layer, bottom-up, painted with SkiaSharp. It takes
/// no mouse input of its own - whoever hosts it decides what a press or a wheel means - and repaints when
/// asked, when the view moves, and when a tile arrives.</summary>
public class MapControl : Control
{
    private static readonly Dictionary<Type, Action<SKCanvas, Viewport, BaseLayer>> Renderers = new();

    public Map Map { get; } = new();

    public MapControl()
    {
        Map.Navigator.ViewportChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>How layers of a kind the map does not know are drawn. Registered once, for every map, on
    /// the UI thread; a layer of a kind nobody registered is not drawn.</summary>
    public static void RegisterLayerRenderer<TLayer>(Action<SKCanvas, Viewport, TLayer> render) where TLayer : BaseLayer
        => Renderers[typeof(TLayer)] = (canvas, viewport, layer) => render(canvas, viewport, (TLayer)layer);

    /// <summary>Repaints after the layers changed.</summary>
    public void Refresh(ChangeType changeType) => InvalidateVisual();

    public void RefreshGraphics() => InvalidateVisual();

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        Map.Navigator.SetSize(e.NewSize.Width, e.NewSize.Height);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // The fill makes the whole control answer the pointer, tiles or not.
        context.FillRectangle(Brushes.White, bounds);
        // The layers are taken now, on the UI thread: the drawing itself happens on the render thread
        // while the map may already be changing.
        var viewport = Map.Navigator.Viewport;
        var steps = new List<Action<SKCanvas>>();
        foreach (var layer in Map.Layers.Where(l => l.Enabled))
            if (layer is TileLayer tiles)
                steps.Add(canvas => tiles.Draw(canvas, viewport, Repaint));
            else if (Renderers.TryGetValue(layer.GetType(), out var render))
                steps.Add(canvas => render(canvas, viewport, layer));
        context.Custom(new Drawing(bounds, steps));
    }

    private void Repaint() => Dispatcher.UIThread.Post(InvalidateVisual);

    /// <summary>The layers' drawing, handed to Avalonia's Skia renderer.</summary>
    private sealed class Drawing(Rect bounds, List<Action<SKCanvas>> steps) : ICustomDrawOperation
    {
        public Rect Bounds => bounds;

        public bool HitTest(Point p) => bounds.Contains(p);

        public bool Equals(ICustomDrawOperation? other) => false;

        public void Render(ImmediateDrawingContext context)
        {
            // Without Skia (a headless run) there is nothing to paint with.
            if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } feature) return;
            using var lease = feature.Lease();
            var canvas = lease.SkCanvas;
            canvas.Save();
            canvas.ClipRect(new SKRect(0, 0, (float)bounds.Width, (float)bounds.Height));
            foreach (var step in steps)
                step(canvas);
            canvas.Restore();
        }

        public void Dispose()
        {
        }
    }
}
