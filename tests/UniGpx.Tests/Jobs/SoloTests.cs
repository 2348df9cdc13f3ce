using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 8: a track in solo - its caret, and the clicks, strokes, drags and right presses that draw it.</summary>
public class SoloTests
{
    const RawInputModifiers None = RawInputModifiers.None;

    /// <summary>
    /// Screen positions pass through the map's projection and rounding, so points count as the same
    /// when less than one pixel apart.
    /// </summary>
    static void Near(Point expected, Point actual) => Assert.True(Point.Distance(expected, actual) < 1, $"{actual} is not at {expected}");

    [AvaloniaFact]
    public async Task ADoubleClickedTrackIsDrawnOnAroundItsCaretUntilEscape()
    {
        using var desk = new Desk();
        await desk.Start(desk.Track("Walk.gpx", Desk.Line(10)));
        var walk = desk.Shell.Open[0];

        // a click first, elsewhere, so the double-click's first half is quick enough for it to be one
        desk.Gesture(MouseButton.Left, None, desk.OnMap(walk, 3));
        desk.Gesture(MouseButton.Left, None, desk.OnMap(walk, 5));
        desk.Gesture(MouseButton.Left, None, desk.OnMap(walk, 5));
        // The double-click raises two questions, answered in the order they come.
        desk.Answer("Answer.KeepVersions");
        desk.Answer("Answer.LayItOut");
        Assert.Same(walk, desk.Shell.Solo);
        // The caret stands on the point that was double-clicked.
        Assert.Equal(5, desk.Shell.Caret);

        // a click on the ground goes in after the caret, which steps onto it
        var ground = desk.OnMap(walk, 5) + new Point(90, 40);
        desk.Gesture(MouseButton.Left, None, ground);
        // Ten points plus the one clicked makes 11. The caret moves from 5 to 6, onto it.
        Assert.Equal((11, 6), (walk.Track.Count, desk.Shell.Caret));
        Near(ground, desk.OnMap(walk, 6));

        // a stroke lays its points after the caret, and the caret climbs to its last
        desk.Gesture(MouseButton.Left, None, ground + new Point(0, 60), ground + new Point(30, 60), ground + new Point(60, 60), ground + new Point(90, 60));
        // How many points a stroke lays depends on how the move is sampled, so the test counts
        // them instead of fixing a number.
        var laid = walk.Track.Count - 11;
        Assert.True(laid > 2, $"{laid} points laid");
        Assert.Equal(6 + laid, desk.Shell.Caret);

        // the caret's point is dragged; with the modifier a press picks the caret, and a drag off a line puts a point in it
        var caret = desk.Shell.Caret;
        var from = desk.OnMap(walk, caret);
        desk.Gesture(MouseButton.Left, None, from, from + new Point(10, 10), from + new Point(20, 30));
        Near(from + new Point(20, 30), desk.OnMap(walk, caret));
        // With Control held, the press picks point 2 as the caret instead of dragging it.
        desk.Gesture(MouseButton.Left, RawInputModifiers.Control, desk.OnMap(walk, 2));
        Assert.Equal(2, desk.Shell.Caret);
        // Halfway between points 3 and 4: on the line, but on no point.
        var middle = desk.OnMap(walk, 3) + (desk.OnMap(walk, 4) - desk.OnMap(walk, 3)) / 2;
        desk.Gesture(MouseButton.Left, RawInputModifiers.Control, middle, middle + new Point(15, 5), middle + new Point(30, 10));
        // The point put in between 3 and 4 becomes index 4 and the caret, so the count is 11 +
        // laid + 1.
        Assert.Equal((12 + laid, 4), (walk.Track.Count, desk.Shell.Caret));
        Near(middle + new Point(30, 10), desk.OnMap(walk, 4));

        // held still on a point that is not the caret, the press lifts it
        var one = desk.OnMap(walk, 1);
        desk.Window.MouseDown(one, MouseButton.Left);
        // The wait has to outlast the hold the map needs before a press lifts a point that is not
        // the caret.
        await Task.Delay(600);
        desk.Window.MouseMove(one + new Point(20, 20), RawInputModifiers.LeftMouseButton);
        desk.Window.MouseUp(one + new Point(20, 20), MouseButton.Left);
        Desk.Settle();
        Near(one + new Point(20, 20), desk.OnMap(walk, 1));

        // a right click takes a point, a right drag the points it crosses, a right click on the ground the caret's
        desk.Gesture(MouseButton.Right, None, desk.OnMap(walk, 1));
        // One point taken: 12 + laid - 1.
        Assert.Equal(11 + laid, walk.Track.Count);
        var last = walk.Track.Count - 1;
        // Starting 3 px off the point is still on it. Three points are crossed: 11 + laid - 3.
        desk.Gesture(MouseButton.Right, None, desk.OnMap(walk, last - 2) + new Point(0, 3), desk.OnMap(walk, last - 1), desk.OnMap(walk, last));
        Assert.Equal(8 + laid, walk.Track.Count);
        // Far from any point, so the right click takes the caret's point instead.
        desk.Gesture(MouseButton.Right, None, ground + new Point(-150, 150));
        Assert.Equal(7 + laid, walk.Track.Count);

        // the profile moves the caret; Escape leaves
        desk.Gesture(MouseButton.Left, None, desk.Window.ProfileView.TranslatePoint(new Point(47, 40), desk.Window)!.Value);
        Assert.Equal(0, desk.Shell.Caret);
        desk.Window.KeyPress(Key.Escape, None);
        Desk.Settle();
        Assert.Null(desk.Shell.Solo);
    }
}
