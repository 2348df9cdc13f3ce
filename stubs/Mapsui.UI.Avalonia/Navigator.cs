// Stands in for Mapsui's Navigator and Viewport: Mapsui is not served by any registry here.
using Mapsui.Animations;
using Mapsui.Manipulations;

namespace Mapsui;

/// <summary>What the map shows: the centre and the scale (metres per pixel) in web Mercator, over a
/// control of this many pixels. North is up; there is no rotation.</summary>
public readonly record struct Viewport(double CenterX, double CenterY, double Resolution, double Width, double Height)
{
    public ScreenPosition WorldToScreen(double x, double y) =>
        new((x - CenterX) / Resolution + Width / 2, (CenterY - y) / Resolution + Height / 2);

    public MPoint ScreenToWorld(double x, double y) =>
        new(CenterX + (x - Width / 2) * Resolution, CenterY - (y - Height / 2) * Resolution);

    /// <summary>The ground the control covers.</summary>
    public MRect ToExtent() => new(CenterX - Width / 2 * Resolution, CenterY - Height / 2 * Resolution,
        CenterX + Width / 2 * Resolution, CenterY + Height / 2 * Resolution);
}

/// <summary>Moves the view. Every change is told through <see cref="ViewportChanged"/>, so whoever draws
/// over the map (the control, the window's overlays) follows it.</summary>
public sealed class Navigator
{
    /// <summary>Metres per pixel of the whole world in one 256-pixel tile: zoom level 0.</summary>
    internal const double WorldResolution = 2 * Math.PI * 6378137 / 256;

    private MRect? _waitingBox;

    /// <summary>Zoom level 2 over the meridian until someone says otherwise.</summary>
    public Viewport Viewport { get; private set; } = new(0, 0, WorldResolution / 4, 0, 0);

    public event EventHandler? ViewportChanged;

    public void ZoomIn() => Change(Viewport with { Resolution = Viewport.Resolution / 2 });

    public void ZoomOut() => Change(Viewport with { Resolution = Viewport.Resolution * 2 });

    /// <summary>Fits the box in the control, centred. Before the control has a size there is nothing
    /// to fit it in, so the box waits for the first one.</summary>
    public void ZoomToBox(MRect box)
    {
        if (Viewport.Width <= 0 || Viewport.Height <= 0)
        {
            _waitingBox = box;
            return;
        }
        _waitingBox = null;
        var resolution = Math.Max(box.Width / Viewport.Width, box.Height / Viewport.Height);
        Change(Viewport with
        {
            CenterX = (box.MinX + box.MaxX) / 2,
            CenterY = (box.MinY + box.MaxY) / 2,
            Resolution = resolution > 0 ? resolution : Viewport.Resolution,
        });
    }

    public void CenterOn(MPoint center) => CenterOn(center.X, center.Y);

    public void CenterOn(double x, double y) => Change(Viewport with { CenterX = x, CenterY = y });

    public void CenterOnAndZoomTo(MPoint center, double resolution) =>
        Change(Viewport with { CenterX = center.X, CenterY = center.Y, Resolution = resolution });

    /// <summary>Zooms to the resolution keeping the ground under <paramref name="at"/> under it, as a
    /// wheel zoom around the mouse needs. The stand-in lands at once, whatever the duration.</summary>
    public void ZoomTo(double resolution, ScreenPosition at, long duration, Easing easing)
    {
        var ground = Viewport.ScreenToWorld(at.X, at.Y);
        Change(Viewport with
        {
            CenterX = ground.X - (at.X - Viewport.Width / 2) * resolution,
            CenterY = ground.Y + (at.Y - Viewport.Height / 2) * resolution,
            Resolution = resolution,
        });
    }

    /// <summary>The control's size, kept in step by the control itself.</summary>
    internal void SetSize(double width, double height)
    {
        Change(Viewport with { Width = width, Height = height });
        if (_waitingBox is { } box) ZoomToBox(box);
    }

    private void Change(Viewport viewport)
    {
        if (viewport == Viewport) return;
        Viewport = viewport;
        ViewportChanged?.Invoke(this, EventArgs.Empty);
    }
}
