using System.Linq;

namespace GpxTool.Shell.ViewModels;

/// <summary>A routed track's own line colour. Deliberately not <c>Avalonia.Media.Color</c>:
/// the shell keeps Avalonia out of its view models, and three bytes are all a colour needs.</summary>
public readonly record struct TrackColour(byte R, byte G, byte B);

/// <summary>Each route keeps the colour it is born with rather than pink, so two or three
/// routes can sit on the map at once without being mistaken for one another.</summary>
public static class TrackPalette
{
    // Distinct rather than pretty, since a colour here only tells two tracks apart.
    private static readonly TrackColour[] Colours =
    [
        new(235, 90, 40),   // orange
        new(51, 142, 224),  // blue
        new(44, 160, 44),   // green
        new(201, 60, 201),  // magenta
        new(214, 165, 0),   // yellow
        new(0, 166, 166),   // cyan
        new(224, 76, 122),  // red
        new(123, 92, 214),  // violet
        new(140, 109, 63),  // brown
    ];

    /// <summary>
    /// Wraps past the nine colours, so index 9 is orange again and index 10 blue.
    /// </summary>
    public static TrackColour At(int index) => Colours[index % Colours.Length];

    /// <summary>The colour least used by those already on the map, so a third track reuses a
    /// colour only when every colour is taken; ties go to the earliest in the palette.</summary>
    public static TrackColour Next(IEnumerable<TrackColour> inUse)
    {
        // Colours outside the palette are counted here but never chosen.
        Dictionary<TrackColour, int> counts = inUse.GroupBy(c => c)
                                                   .ToDictionary(g => g.Key, g => g.Count());
        // MinBy keeps the first of equal counts: with orange and blue in use, green (count 0)
        // wins; once all nine are used once, orange comes round again.
        return Colours.MinBy(c => counts.GetValueOrDefault(c));
    }
}
