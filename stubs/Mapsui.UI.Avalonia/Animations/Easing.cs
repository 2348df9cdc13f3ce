// Stands in for Mapsui's animations: Mapsui is not served by any registry here.
namespace Mapsui.Animations;

/// <summary>The curve a zoom is asked to follow. The stand-in's navigator lands a zoom at once,
/// so the curve is only named: the view ends where the eased one would.</summary>
public sealed class Easing
{
    public static Easing CubicOut { get; } = new();

    private Easing()
    {
    }
}
