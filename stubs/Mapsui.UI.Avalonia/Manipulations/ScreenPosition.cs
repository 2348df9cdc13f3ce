// Stands in for Mapsui's manipulations: Mapsui is not served by any registry here.
namespace Mapsui.Manipulations;

/// <summary>A place on the map control, in pixels from its top left corner.</summary>
public readonly record struct ScreenPosition(double X, double Y);
