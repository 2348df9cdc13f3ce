/*
 * Checks that TrackPalette.Next picks the least-used colour, taking the earliest on a tie.
 */
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Shell;

public class TrackPaletteTests
{
    [Fact]
    public void NextTakesTheLeastUsedColourAndTheEarliestOnATie()
    {
        Assert.Equal(TrackPalette.At(0), TrackPalette.Next([]));
        Assert.Equal(TrackPalette.At(2), TrackPalette.Next([TrackPalette.At(0), TrackPalette.At(1)]));

        // Nine colours used once and At(0) twice leaves At(1) the earliest of the least used.
        var everyOnceAndTheFirstTwice = Enumerable.Range(0, 9).Select(TrackPalette.At).Append(TrackPalette.At(0));
        Assert.Equal(TrackPalette.At(1), TrackPalette.Next(everyOnceAndTheFirstTwice));
    }
}
