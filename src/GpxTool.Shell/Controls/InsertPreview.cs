using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Controls;

/// <summary>
/// What Insert mode shows over the map: a dashed line from each anchor to
/// the point being inserted, and that point circled in the selection's
/// colour. Nothing when there is no point.
/// </summary>
public sealed class InsertPreview : Control
{
    Point? _at;
    IReadOnlyList<Point> _anchors = [];

    public InsertPreview() => IsHitTestVisible = false;

    public (Point? At, IReadOnlyList<Point> Anchors) Showing => (_at, _anchors);

    public void Show(Point? at, IReadOnlyList<Point> anchors)
    {
        _at = at;
        _anchors = anchors;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (_at is not { } at) return;

        var ink = this.TryFindResource("ShellSelection", ActualThemeVariant, out var resource)
            && resource is IBrush brush ? brush : Brushes.SteelBlue;
        var pen = new Pen(ink, 2, new DashStyle([3, 2], 0));
        var white = new Pen(Brushes.White, 2);

        foreach (var anchor in _anchors)
            context.DrawLine(pen, anchor, at);
        context.DrawEllipse(ink, white, at, 6.5, 6.5);
    }
}
