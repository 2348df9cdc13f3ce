using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using GpxTool.Core;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 14: the Profile tab draws the tracks concerned, shares its hover with the map, and picks, selects and moves the caret under the pointer.</summary>
public class ProfileTests
{
    [AvaloniaFact]
    public async Task TheProfileOfThePickedTrackHoversPicksSelectsAndMovesTheCaret()
    {
        using var desk = new Desk();
        // Ten metres up every 135 m or so: a 7% grade, past the 3% and 6% breakpoints.
        var walk = desk.Track("Walk.gpx", [.. Desk.Line(30).Select((p, i) => p with { Ele = 500.0 + i * 10 })]);
        await desk.Start(walk);
        var open = desk.Shell.Open.Single();
        desk.Window.WorkspaceView.Workspace.SelectedItem = open;
        Desk.Settle();

        var profile = desk.Parts.Profile;
        var series = profile.Series.Single();
        // 30 points climbing 10 m each: 500 + 29 × 10 = 790 m at the top.
        Assert.Equal((500.0, 790.0), (profile.MinElevation, profile.MaxElevation));
        // Every stretch is in band 2, the band above the 6% breakpoint.
        Assert.All(profile.SlopeStretches(series), s => Assert.Equal(2, s.Band));
        desk.Shell.MapHover = (open, 10);
        // A hover on the map at point 10 shows on the profile at that point's distance.
        Assert.Equal(series.Distances[10], profile.MapHoverMetres);

        // The pointer over the plot, at the distance of a point: its left strip holds the labels.
        var view = desk.Window.ProfileView;
        // The plot leaves 46 px on the left and 10 px on the right, so it is Width - 56 wide. x =
        // 46 + width × distance / MaxDistance.
        Point At(int index) => view.TranslatePoint(new Point(46 + (view.Bounds.Width - 56) * series.Distances[index] / profile.MaxDistance,
            view.Bounds.Height / 2), desk.Window)!.Value;
        void Click(int index)
        {
            desk.Window.MouseDown(At(index), MouseButton.Left);
            desk.Window.MouseUp(At(index), MouseButton.Left);
            Desk.Settle();
        }

        desk.Window.MouseMove(At(5));
        Assert.Equal([(open, 5)], desk.Shell.ProfileHover);
        desk.Window.MouseDown(At(5), MouseButton.Left);
        desk.Window.MouseMove(At(12));
        desk.Window.MouseUp(At(12), MouseButton.Left);
        Desk.Settle();
        Assert.Equal(Selection.Between(5, 12), open.Selection);
        // Points 5 through 12 are counted at both ends: 8 points.
        Assert.StartsWith("8 points", desk.Shell.StatusRight);
        Click(20);
        // A click with no drag picks a single point.
        Assert.Equal(Selection.At(20), open.Selection);

        desk.Parts.Commands.Solo.EnterSolo(open);
        desk.Answer("Answer.NotNow");
        desk.Answer("Answer.LayItOut");
        // Solo puts the caret on the last point, index 29.
        Assert.Equal((open, 29), (desk.Shell.Solo, desk.Shell.Caret));
        Click(7);
        Assert.Equal(7, desk.Shell.Caret);

        // Squeezed narrower than the hover's caption, the pane still draws it.
        view.Width = 70;
        Desk.Settle();
        Assert.Equal(7, desk.Shell.Caret);
    }
}
