using System.Collections.Generic;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

// A track's colour as a brush, which the ViewModel cannot hold — it keeps a
// channel triple to stay free of Avalonia. Brushes are interned: one per
// colour, so a busy redraw hands bindings the same instances.
public static class TrackBrushes
{
	/// <summary>
	/// Entries are never removed, so there is one per distinct colour seen. TrackColour's equality
	/// decides which colours count as the same.
	/// </summary>
	private static readonly Dictionary<TrackColour, IBrush> Made = new();

	public static IBrush Of(TrackColour colour)
	{
		// A miss makes the brush and stores it in one step, so later calls hand back the same
		// instance.
		if (!Made.TryGetValue(colour, out var brush))
			Made[colour] = brush = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
		return brush;
	}

	// For swatches.
	public static readonly IValueConverter Swatch = new FuncValueConverter<TrackColour, IBrush>(Of);
}
