using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GpxTool.Providers.Map;
using GpxTool.Shell.ViewModels;
using System;
using System.ComponentModel;
using System.Globalization;

namespace GpxTool.Shell.Views;

/// <summary>The elevation profile of the picked tracks, drawn by hand, with a drag to select and a hover crosshair.</summary>
public sealed class ProfileView : Control
{
    /// The left strip holds the height labels.
    private const double PadLeft = 46;
    private const double PadRight = 10;
    private const double PadTop = 20;
    private const double PadBottom = 16;
    private const double DragSlop = 4;

    /// Room kept below the lowest point and above the highest.
    private const double Air = 6;

    static readonly Typeface Face = new("Consolas,Menlo,monospace");

    public ProfileView()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    public void Bind(ProfileViewModel model, Action selected)
    {
        _model = model;
        _selected = selected;
        model.PropertyChanged += (_, _) => Redraw();
        Redraw();
    }

    /// Rebuilds the model's series and repaints.
    public void Draw()
    {
        _model?.Rebuild();
        Redraw();
    }

    private ProfileViewModel? _model;
    private Action? _selected;
    private double? _dragFrom;
    private double? _hover;

    /// The alpha of the slope colours under the elevation line, faint enough to pass behind gridlines and figures without burying them.
    private const byte SlopeAlpha = 120;

    /// Each track's PropertyChanged is unhooked before it is hooked, so repeated redraws do not stack handlers.
    private void Redraw()
    {
        if (_model != null)
            foreach (var (track, _) in _model.Series)
            {
                track.PropertyChanged -= OnTrackChanged;
                track.PropertyChanged += OnTrackChanged;
            }
        InvalidateVisual();
    }

    /// Only a change of selection or colour repaints the profile.
    private void OnTrackChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OpenTrack.Selection) or nameof(OpenTrack.Colour))
            InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_model == null || _model.Series.Count == 0)
            return;
        _dragFrom = MetresAt(e.GetPosition(this).X);
        // Capturing the pointer means the release still arrives here when it happens outside the
        // control.
        e.Pointer.Capture(this);
        // On a double click, the second press also sets _dragFrom, so its release still goes
        // through Click or Select.
        if (e.ClickCount == 2)
            _model.Centre(_dragFrom.Value);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _hover = MetresAt(e.GetPosition(this).X);
        // With no series the model gets null, so no hover is reported.
        _model?.Hover(_model.Series.Count > 0 ? _hover : null);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        // Capture is released first, so a release with no press here still frees the pointer.
        if (_model is not { } model || _dragFrom is not { } from)
            return;
        double to = MetresAt(e.GetPosition(this).X);
        _dragFrom = null;
        // The slop is measured in pixels, not metres, so a press and release under 4 px apart
        // counts as a click at any zoom or track length.
        if (Math.Abs(XOf(to) - XOf(from)) < DragSlop)
            model.Click(to);
        else
            model.Select(from, to);
        // This is called after a click and after a drag alike.
        _selected?.Invoke();
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hover = null;
        _model?.Hover(null);
        InvalidateVisual();
    }

    /// The strip left over once the axes have their labels, where the series are drawn.
    private Rect Plot => new(PadLeft, PadTop, Math.Max(0, Bounds.Width - PadLeft - PadRight), Math.Max(0, Bounds.Height - PadTop - PadBottom));

    private double MetresAt(double x)
    {
        var plot = Plot;
        double span = _model?.MaxDistance ?? 0;
        // The result is clamped to 0 through MaxDistance, and is 0 when the plot has no width or
        // there is no distance. With a 200 px plot and 10000 m, a point 50 px into the plot gives
        // 2500 m.
        return plot.Width <= 0 || span <= 0 ? 0 : Math.Clamp((x - plot.X) / plot.Width * span, 0, span);
    }

    private double XOf(double metres)
    {
        var plot = Plot;
        // With no distance, every position maps to the plot's left edge.
        return _model is not { MaxDistance: > 0 } m ? plot.X : plot.X + (metres / m.MaxDistance * plot.Width);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(Brush("ShellPanel"), new Rect(Bounds.Size));
        var text = Brush("ShellText");
        var dim = Brush("ShellTextDim");

        if (_model == null || _model.Series.Count == 0)
        {
            Say(context, _model?.Strings["Profile.NothingPicked"] ?? "", dim);
            return;
        }

        if (_model.MinElevation is not { } lowValue || _model.MaxElevation is not { } highValue)
        {
            Say(context, _model.Strings["Profile.NoElevation"], dim);
            return;
        }

        var plot = Plot;
        if (plot.Width <= 0 || plot.Height <= 0)
            return;

        // When the heights differ by less than a metre, the span is widened to 10 m and the floor
        // lowered by half of it, so a flat track sits mid-plot instead of dividing by a near-zero
        // range. With low 100 and high 100.4, the span is 10 and the floor is 95.
        double span = highValue - lowValue < 1 ? 10 : highValue - lowValue;
        double floor = highValue - lowValue < 1 ? lowValue - (span / 2) : lowValue;
        // This maps the floor to Air pixels above the plot bottom and floor plus span to Air
        // pixels below its top. With a plot 100 px high, heights spread over the middle 88 px.
        double Y(double elevation) => plot.Bottom - Air - ((elevation - floor) / span * (plot.Height - (Air * 2)));

        // While a drag is under way, its band replaces the selection shading rather than adding to
        // it.
        if (Dragged() is { } drag)
            context.FillRectangle(Brush(Accent), drag);
        else
            foreach (var series in _model.Series)
                Shade(context, series);

        // The layers are drawn from back to front: shading, slope fills, lines, dashed resolved
        // heights, then axes and crosshair on top.
        foreach (var series in _model.Series)
            Slopes(context, series, Y, plot.Bottom);

        foreach (var series in _model.Series)
            Line(context, series, Y);

        foreach (var series in _model.Series)
            Resolved(context, series, Y);

        Axes(context, plot, lowValue, highValue, text, dim);
        Crosshair(context, plot, dim);
    }

    /// The selected runs of a track, or the whole plot when whole tracks are picked, shaded before any line is drawn.
    private void Shade(DrawingContext context, ProfileSeries series)
    {
        var (track, distances) = series;
        if (distances.Length == 0)
            return;
        var brush = Brush(Accent);
        var plot = Plot;
        // When whole tracks are picked, the whole plot is shaded, whatever the track's selection
        // holds.
        if (_model is { WholeTracks: true })
        {
            context.FillRectangle(brush, plot);
            return;
        }
        foreach (var run in track.Selection.ClampedTo(track.Track).Runs)
        {
            double start = XOf(distances[run.Start]);
            double end = XOf(distances[run.End]);
            // A run is drawn at least 1 px wide, so a single-point run still shows.
            context.FillRectangle(brush, new Rect(start, plot.Y, Math.Max(1, end - start), plot.Height));
        }
    }

    /// Each track's grade, filled in its slope colour underneath the elevation line.
    private void Slopes(DrawingContext context, ProfileSeries series, Func<double, double> y, double bottom)
    {
        var points = series.Track.Track.Points;
        foreach (var (from, to, level) in _model!.SlopeStretches(series))
        {
            if (level == 0)
                continue; //Flat stretches are left uncoloured
            // Levels past the end of the palette take its last colour.
            var colour = SlopeTileSource.Colours[Math.Min(level, SlopeTileSource.Colours.Count - 1)];
            var figure = new StreamGeometry();
            using (var g = figure.Open())
            {
                // The fill starts and ends on the plot bottom, so the closed figure is the area
                // under the line.
                g.BeginFigure(new Point(XOf(series.Distances[from]), bottom), isFilled: true);
                for (int i = from; i <= to; i++)
                    g.LineTo(new Point(XOf(series.Distances[i]), y(points[i].Elevation!.Value)));
                g.LineTo(new Point(XOf(series.Distances[to]), bottom));
                g.EndFigure(isClosed: true);
            }
            context.DrawGeometry(new SolidColorBrush(Color.FromArgb(SlopeAlpha, colour.Red, colour.Green, colour.Blue)), null, figure);
        }
    }

    /// Stroked in the track's own colour, so which line is which reads here as well as on the map.
    private void Line(DrawingContext context, ProfileSeries series, Func<double, double> y)
    {
        var points = series.Track.Track.Points;
        context.DrawGeometry(null, new Pen(TrackBrushes.Of(series.Track.Colour), 1.2, lineJoin: PenLineJoin.Miter, miterLimit: 10),
            Figure(series.Distances, points.Count, i => points[i].Elevation, y));
    }

    private void Resolved(DrawingContext context, ProfileSeries series, Func<double, double> y)
    {
        if (series.Resolved is not { } resolved)
            return;
        var stroke = new Pen(TrackBrushes.Of(series.Track.Colour), 1.6, lineJoin: PenLineJoin.Miter, miterLimit: 10)
        {
            DashStyle = new DashStyle([3, 2], 0),
        };
        context.DrawGeometry(null, stroke, Figure(series.Distances, resolved.Length, i => resolved[i], y));
    }

    private StreamGeometry Figure(double[] distances, int count, Func<int, double?> elevationAt, Func<double, double> y)
    {
        var figure = new StreamGeometry();
        using var g = figure.Open();
        bool open = false;
        for (int i = 0; i < count; i++)
        {
            if (elevationAt(i) is not { } e)
            {
                if (open)
                    g.EndFigure(isClosed: false); //A hole in the heights lifts the pen, so one missing figure does not dip the whole line to the floor
                open = false;
                continue;
            }
            var at = new Point(XOf(distances[i]), y(e));
            if (open)
                g.LineTo(at);
            else
                g.BeginFigure(at, isFilled: false);
            open = true;
        }
        if (open)
            g.EndFigure(isClosed: false);
        return figure;
    }

    /// The floor line and the height and distance labels, drawn over the lines.
    private void Axes(DrawingContext context, Rect plot, double low, double high, IBrush text, IBrush dim)
    {
        context.DrawLine(new Pen(Brush("ShellEdge"), 1), plot.BottomLeft, plot.BottomRight);

        var strings = _model!.Strings;
        Label(context, strings.Format("Profile.Metres", Round(high, 0)), new Point(4, plot.Y - 2), text);
        Label(context, strings.Format("Profile.Metres", Round(low, 0)), new Point(4, plot.Bottom - 12), text);
        var far = Lay(strings.Format("Profile.Kilometres", Round(_model.MaxDistance / 1000, 2)), dim);
        context.DrawText(far, new Point(plot.Right - far.Width, plot.Bottom + 2));
    }

    /// The span a drag is highlighting in the pane itself, before it is released and becomes the selection.
    private Rect? Dragged()
    {
        // This uses the same 4 px slop as the release test, so no drag band is shown for what will
        // end as a click.
        if (_dragFrom is not { } from || _hover is not { } to || Math.Abs(XOf(to) - XOf(from)) < DragSlop)
            return null;
        var plot = Plot;
        double left = Math.Min(XOf(from), XOf(to));
        return new Rect(left, plot.Y, Math.Max(XOf(from), XOf(to)) - left, plot.Height);
    }

    private string Accent => _model is { Accented: true } ? "ShellSelection" : "ShellEcho";

    /// A vertical line at the hovered distance, here or on the map, captioned with its distance and, where known, its elevation.
    private void Crosshair(DrawingContext context, Rect plot, IBrush dim)
    {
        // Hovering in this pane takes precedence over the position hovered on the map.
        if ((_hover ?? _model?.MapHoverMetres) is not { } hover)
            return;
        double x = XOf(hover);
        context.DrawLine(new Pen(dim, 1, lineJoin: PenLineJoin.Miter, miterLimit: 10), new Point(x, plot.Y), new Point(x, plot.Bottom));
        string km = Round(hover / 1000, 2);
        string line = _model!.ElevationAt(hover) is { } elevation
            ? _model.Strings.Format("Profile.At", km, Math.Round(elevation))
            : _model.Strings.Format("Profile.Kilometres", km);
        var caption = Lay(line, dim);
        // The caption is centred on the line but kept inside the plot, pinned to its left edge
        // first if it is wider than the plot.
        double left = Math.Max(plot.X, Math.Min(x - (caption.Width / 2), plot.Right - caption.Width));
        context.DrawText(caption, new Point(left, plot.Y - caption.Height - 2));
    }

    private void Say(DrawingContext context, string line, IBrush brush)
    {
        var text = Lay(line, brush);
        // The text is centred in the control but never placed closer than 4 px to the top or left
        // edge.
        context.DrawText(text, new Point(Math.Max(4, (Bounds.Width - text.Width) / 2), Math.Max(4, (Bounds.Height - text.Height) / 2)));
    }

    private void Label(DrawingContext context, string line, Point at, IBrush brush)
    {
        context.DrawText(Lay(line, brush), at);
    }

    private static FormattedText Lay(string line, IBrush brush)
    {
        return new FormattedText(line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 11, brush);
    }

    private static string Round(double value, int places)
    {
        return value.ToString($"F{places}", CultureInfo.CurrentCulture);
    }

    private IBrush Brush(string key)
    {
        // A missing or non-brush resource gives a transparent brush, so drawing still goes ahead
        // without showing it.
        return this.TryFindResource(key, ActualThemeVariant, out var found) && found is IBrush brush ? brush : Brushes.Transparent;
    }
}
