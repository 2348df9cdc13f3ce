using System;
using Avalonia;
using Avalonia.Threading;
using Mapsui;
using Mapsui.Animations;
using Mapsui.Manipulations;

namespace GpxTool.Shell.Views;

// How a scroll moves the map. A touchpad's two-finger movement pans it; a
// wheel notch zooms once, doubling or halving by the zoom speed, around the
// mouse. The notch arrives on a clock and says nothing about how much the
// wheel was turned — a gentle turn and a begun spin arrive alike — so the
// doubling gathers while notches keep coming together, and an isolated one,
// however abrupt, stays at the chosen speed and lands where it is asked.
internal sealed class WheelZoom
{
	public const double PanPixels = 12;

	private static readonly TimeSpan Burst = TimeSpan.FromMilliseconds(220);
	private static readonly TimeSpan Gesture = TimeSpan.FromMilliseconds(300);
	private DateTime _lastNotch = DateTime.MinValue;
	private DateTime _lastFractional = DateTime.MinValue;
	private int _spin;

	// Pan steps not yet applied, and whether applying them is already queued.
	private (double X, double Y) _owed;
	private bool _panning;

	// Whether a scroll is a pan: sideways or fractional movement, and whatever
	// follows such within the gesture's span. With Control held it never is.
	public bool Pans(double deltaX, double deltaY, bool control, DateTime now)
	{
		if (control) return false;
		// Whole vertical steps read as wheel notches. Anything sideways or fractional, such as
		// deltaY 0.35, reads as a touchpad.
		var fractional = deltaX != 0 || deltaY % 1 != 0;
		if (fractional) _lastFractional = now;
		// For 300 ms after fractional movement, even whole steps keep panning, so a touchpad
		// gesture does not turn into zooming partway through.
		return fractional || now - _lastFractional < Gesture;
	}

	// Gathers the movement and applies it once per frame.
	public void Pan(Navigator navigator, double deltaX, double deltaY)
	{
		_owed = (_owed.X + deltaX, _owed.Y + deltaY);
		// Movement keeps adding to _owed, but only one apply is queued per frame.
		if (_panning) return;
		_panning = true;
		Dispatcher.UIThread.Post(() =>
		{
			var (x, y) = _owed;
			_owed = (0, 0);
			_panning = false;
			var viewport = navigator.Viewport;
			// Owed steps become map units: with 2 steps owed at resolution 10, the centre moves 2
			// × 12 × 10 = 240. X is subtracted and Y added.
			navigator.CenterOn(viewport.CenterX - x * PanPixels * viewport.Resolution,
				viewport.CenterY + y * PanPixels * viewport.Resolution);
		}, DispatcherPriority.Render);
	}

	public void Turn(Navigator navigator, double deltaY, Point at, double zoomSpeed)
	{
		var resolution = navigator.Viewport.Resolution;
		var now = DateTime.UtcNow;
		// A notch within 220 ms of the last one adds to the spin, up to 6; a longer gap resets it
		// to 0.
		_spin = now - _lastNotch < Burst ? Math.Min(_spin + 1, 6) : 0;
		_lastNotch = now;

		// At speed 0.5, an isolated notch gives 2^0.5 ≈ 1.41; at full spin it gives 2^(0.5 × 3.4)
		// ≈ 3.25.
		var multiplier = Math.Pow(2, zoomSpeed * (1 + _spin * 0.4));

		// A positive delta divides the resolution, which zooms in. The result is clamped to
		// 0.005–160000.
		var target = Math.Clamp(resolution * (deltaY > 0 ? 1 / multiplier : multiplier), 0.005, 160000);
		// At a clamp limit the target equals the current resolution, so nothing is animated.
		if (Math.Abs(target - resolution) < double.Epsilon) return;

		navigator.ZoomTo(target, new ScreenPosition(at.X, at.Y), 120, Easing.CubicOut);
	}
}
