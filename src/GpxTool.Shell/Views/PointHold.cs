using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using GpxTool.Shell.ViewModels;
using System;

namespace GpxTool.Shell.Views;

/// A press that is taken for placing once it has been held for the Hold span; the timer restarts with each press.
internal sealed class PointHold(Action tookHold)
{
    public IPointer? Pointer { get; private set; }
    public Point? TakenAt { get; set; }

    public void Start(IPointer pointer)
    {
        Pointer = pointer;
        if (_timer == null)
        {
            _timer = new DispatcherTimer { Interval = SoloPointer.Hold };
            // Stopping inside Tick makes the hold fire once per press.
            _timer.Tick += (_, _) => { _timer.Stop(); tookHold(); };
        }
        // Stop before Start restarts the span from this press rather than an earlier one.
        _timer.Stop();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
    }

    /// Whether the press was let go within a few pixels of where it was taken; the taken point is cleared either way.
    public bool LetGoWhereTaken(Point release)
    {
        var taken = TakenAt;
        TakenAt = null;
        // Distance is |dx|+|dy|: 3 px right and 1 down sums to 4 and still counts.
        return taken.HasValue && Math.Abs(taken.Value.X - release.X) + Math.Abs(taken.Value.Y - release.Y) <= 4;
    }

    private DispatcherTimer? _timer;
}
