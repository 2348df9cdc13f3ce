using Mapsui;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// Draws the <see cref="TrackLayer"/>s: the line, the arrows along it, the dots. It keeps its paints
/// for the window's lifetime - a track is redrawn on every frame of a drag - and lets them go when
/// the window closes. The window closes on the UI thread while a last frame may still be drawn on the
/// render thread, so drawing and letting go take turns, and nothing is drawn after.
/// </summary>
public sealed class SkiaTrackRenderer : IDisposable
{
    /// <summary>How much of its colour a fully faded stretch keeps: the track stays findable.</summary>
    private const float FadedAlpha = 0.25f;

    private readonly SKPaint _line = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
    private readonly SKPaint _fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _rim = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = SKColors.White };
    private readonly SKPathEffect _dashes = SKPathEffect.CreateDash([8, 6], 0);
    private bool _disposed;

    public void Draw(SKCanvas canvas, Viewport viewport, TrackLayer layer)
    {
        lock (_line)
        {
            if (!_disposed) Paint(canvas, viewport, layer);
        }
    }

    private void Paint(SKCanvas canvas, Viewport viewport, TrackLayer layer)
    {
        var style = layer.Style;
        var screen = new SKPoint[layer.Points.Count];
        for (var i = 0; i < screen.Length; i++)
        {
            var at = viewport.WorldToScreen(layer.Points[i].X, layer.Points[i].Y);
            screen[i] = new SKPoint((float)at.X, (float)at.Y);
        }
        if (style.Width > 0 && screen.Length > 1)
            Line(canvas, screen, style, layer.Fade);
        if (style.ArrowSpacing > 0 && screen.Length > 1)
            Arrows(canvas, screen, style);
        if (style.PointRadius > 0)
            for (var i = 0; i < screen.Length; i++)
            {
                _fill.Color = Faded(style.Colour, layer.Fade, i);
                canvas.DrawCircle(screen[i], style.PointRadius, _fill);
                if (style.PointRadius >= 4)
                    canvas.DrawCircle(screen[i], style.PointRadius, _rim);
            }
    }

    /// <summary>In one path when it does not fade, so the dashes and the joins run on; else stretch by stretch.</summary>
    private void Line(SKCanvas canvas, SKPoint[] screen, TrackStyle style, float[]? fade)
    {
        _line.StrokeWidth = style.Width;
        _line.PathEffect = style.Dashed ? _dashes : null;
        if (fade == null)
        {
            using var path = new SKPath();
            path.AddPoly(screen, false);
            _line.Color = style.Colour;
            canvas.DrawPath(path, _line);
            return;
        }
        for (var i = 0; i + 1 < screen.Length; i++)
        {
            _line.Color = Faded(style.Colour, fade, i);
            canvas.DrawLine(screen[i], screen[i + 1], _line);
        }
    }

    /// <summary>An arrowhead every so many pixels along the line, pointing the way it runs.</summary>
    private void Arrows(SKCanvas canvas, SKPoint[] screen, TrackStyle style)
    {
        var size = style.Width + 4;
        _fill.Color = style.Colour;
        var next = style.ArrowSpacing / 2;
        var along = 0f;
        for (var i = 0; i + 1 < screen.Length; i++)
        {
            var step = screen[i + 1] - screen[i];
            var length = step.Length;
            if (length <= 0) continue;
            var (x, y) = (step.X / length, step.Y / length);
            for (; next <= along + length; next += style.ArrowSpacing)
            {
                var tip = screen[i] + new SKPoint(x * (next - along + size / 2), y * (next - along + size / 2));
                using var head = new SKPath();
                head.MoveTo(tip);
                head.LineTo(tip.X - x * size * 1.6f - y * size, tip.Y - y * size * 1.6f + x * size);
                head.LineTo(tip.X - x * size * 1.6f + y * size, tip.Y - y * size * 1.6f - x * size);
                head.Close();
                canvas.DrawPath(head, _fill);
            }
            along += length;
        }
    }

    private static SKColor Faded(SKColor colour, float[]? fade, int index) =>
        fade == null || index >= fade.Length ? colour : colour.WithAlpha((byte)(colour.Alpha * (1 - fade[index] * (1 - FadedAlpha))));

    public void Dispose()
    {
        lock (_line)
        {
            _disposed = true;
            _line.Dispose();
            _fill.Dispose();
            _rim.Dispose();
            _dashes.Dispose();
        }
    }
}
