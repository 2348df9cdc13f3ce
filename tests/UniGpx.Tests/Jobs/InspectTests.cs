using Avalonia.Headless.XUnit;
using GpxTool.Core;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 5: the inspector and the status bar read out what is picked - a library file, an open track and its selection, a waypoint.</summary>
public class InspectTests
{
    [AvaloniaFact]
    public async Task ALibraryFileAnOpenTrackItsSelectionAndAWaypointAreReadOut()
    {
        using var desk = new Desk();
        // A receiver's jitter of seven metres: under the threshold the climb is counted by, so no climb.
        var walk = desk.Track("Walk.gpx", [.. Desk.Line(10).Select((p, i) => p with { Ele = 500.0 + i % 2 * 7 })]);
        File.WriteAllText(Path.Combine(desk.Library, "Huts.gpx"), "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"test\" " +
            "xmlns=\"http://www.topografix.com/GPX/1/1\"><wpt lat=\"47.5\" lon=\"11.25\"><ele>1500</ele><name>Hut</name></wpt></gpx>");
        await desk.Start();

        desk.Window.LibraryView.Library.SelectedItem = desk.Shell.Tree.Single(n => n.Name == "Walk");
        Desk.Settle();
        // Split into lines so each Contains below has to match a whole line of the inspector, not
        // a fragment of one.
        var lines = desk.Shell.Inspector.Split('\n');
        Assert.Contains("Kind: track", lines);
        Assert.Contains("Not laid out for the library yet", lines);
        Assert.Contains("Points: 10", lines);
        // The climb read out is the one counted by the threshold it names.
        var threshold = desk.Shell.Settings.ClimbThresholdMetres;
        // Figured the way the app figures it, so the expected text follows the threshold setting
        // rather than a fixed number.
        var climb = Figures.Of(desk.Parts.Workspace.OpenFile(walk).Single().Track, threshold);
        Assert.Contains($"Climb: {climb.Ascent:F0} m up, {climb.Descent:F0} m down", lines);
        Assert.Contains($"Climb counted by steps over {threshold:F0} m", lines);

        var open = desk.Shell.Open.Single();
        desk.Window.WorkspaceView.Workspace.SelectedItem = open;
        Desk.Settle();
        Assert.Contains("Visible: yes", desk.Shell.Inspector);
        Assert.Contains("No selection", desk.Shell.Inspector);
        // With no points picked, the right-hand part of the status bar stays empty.
        Assert.Equal("", desk.Shell.StatusRight);

        // Points picked on the map: the inspector and the status bar count them.
        open.Selection = Selection.Between(2, 5);
        desk.Parts.Selection.MovedOnMap();
        // Between(2, 5) counts both ends: points 2, 3, 4 and 5 make 4 points.
        Assert.Contains("Selection 2-5: 4 points, 0.40 km, 0 m up", desk.Shell.Inspector);
        Assert.Equal("4 points · 0.40 km · 0 m up", desk.Shell.StatusRight);

        desk.Parts.Waypoints.OpenFile(Path.Combine(desk.Library, "Huts.gpx"), false);
        desk.Parts.Selection.Waypoint(desk.Shell.OpenWaypoints.Single().Waypoints[0], SelectionHome.Workspace);
        // A waypoint's place is read out with six decimals: 47.5 reads as 47.500000.
        Assert.Equal("At 47.500000, 11.250000\nElevation: 1500 m", desk.Shell.Inspector);
        Assert.Equal(("Hut", ""), (desk.Shell.Status, desk.Shell.StatusRight));
    }
}
