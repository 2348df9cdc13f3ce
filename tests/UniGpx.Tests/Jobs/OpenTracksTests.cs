/*
 * Builds GPX files in a library folder, starts the shell in a headless window and checks how
 * tracks open in the workspace and how they close. Variant rewrites a file that has already been
 * written, splicing a ug:variantOf extension with start and end junctions after each name element.
 * Press clicks a tagged button in a track's row with a real pointer press and release at its
 * centre. The first test double-taps a family's library row and opens a two-track file. The second
 * test edits a track and then closes it through the unsaved-edits question.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GpxTool.Core;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 6: library tracks open in the workspace - a family together, a compound as a head with its parts - and close.</summary>
public class OpenTracksTests
{
    /// <summary>Makes a track written by <see cref="Desk.Track"/> a variant joined to its spine where each end is named.</summary>
    private static void Variant(string path, (double Lat, double Lon, double Ele) start, (double Lat, double Lon, double Ele) end)
    {
        // InvariantCulture keeps the decimal point a dot on any machine culture; the point's
        // elevation is not written, and pass is always 0.
        string Junction(string which, (double Lat, double Lon, double Ele) at) => string.Format(CultureInfo.InvariantCulture,
            "<ug:junction end=\"{0}\" lat=\"{1}\" lon=\"{2}\" pass=\"0\"/>", which, at.Lat, at.Lon);
        // Replace hits every closing name tag in the file, so each one gets the extension; the ug
        // namespace is declared on variantOf so the junctions' prefix resolves.
        File.WriteAllText(path, File.ReadAllText(path).Replace("</name>", "</name><extensions><ug:variantOf xmlns:ug=\"urn:unigpx:gpx:1\">" +
            Junction("start", start) + Junction("end", end) + "</ug:variantOf></extensions>"));
    }

    /// <summary>Clicks the button of that tag in the track's row.</summary>
    private static void Press(Desk desk, OpenTrack track, string tag)
    {
        // ContainerFromItem returns null for a row that is not realized, and First throws if no
        // button in the row carries the tag.
        var button = desk.Window.WorkspaceView.Workspace.ContainerFromItem(track)!.GetVisualDescendants().OfType<Button>().First(b => b.Tag as string == tag);
        // The button's centre, moved into window coordinates because the window's pointer calls
        // take window points.
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), desk.Window)!.Value;
        desk.Window.MouseDown(at, MouseButton.Left);
        desk.Window.MouseUp(at, MouseButton.Left);
        Desk.Settle();
    }

    [AvaloniaFact]
    public async Task ADoubleTapOnAFamilysRowOpensItWholeAndACompoundOpensAsAHead()
    {
        using var desk = new Desk();
        var spine = Desk.Line(30);
        desk.Track("Loop/Loop.gpx", spine);
        // East's own ends are exactly spine[5] and spine[15], the points it is joined at, so it
        // shows no problem.
        Variant(desk.Track("Loop/Loop-east.gpx", spine[5], (47.01, 11.02, 600), spine[15]), spine[5], spine[15]);
        // Its start has wandered off the spine point it was joined at.
        Variant(desk.Track("Loop/Loop-west.gpx", (47.03, 11.01, 600), spine[25]), spine[20], spine[25]);
        // The written file gets a second trk named Day two after its first, so one file holds two
        // tracks.
        File.WriteAllText(Path.Combine(desk.Library, "Two days.gpx"), File.ReadAllText(desk.Track("Two days.gpx", Desk.Line(5)))
            .Replace("</trk>", "</trk><trk><name>Day two</name><trkseg><trkpt lat=\"47.1\" lon=\"11.1\"/></trkseg></trk>"));
        await desk.Start();

        var library = desk.Window.LibraryView.Library;
        // A point inside the Loop row, given in the row's coordinates and moved into the window's.
        var at = library.ContainerFromItem(desk.Shell.Tree.Single(n => n.Name == "Loop"))!.TranslatePoint(new Point(60, 8), desk.Window)!.Value;
        // Two press-and-release pairs with no settle between them make one double-tap.
        for (var click = 0; click < 2; click++)
        {
            desk.Window.MouseDown(at, MouseButton.Left);
            desk.Window.MouseUp(at, MouseButton.Left);
        }
        Desk.Settle();

        // The spine comes first, then its variants in name order.
        Assert.Equal(["Loop", "Loop-east", "Loop-west"], desk.Shell.Open.Select(o => o.Name));
        var (loop, east, west) = (desk.Shell.Open[0], desk.Shell.Open[1], desk.Shell.Open[2]);
        Assert.Equal([east, west], loop.Variants);
        Assert.Equal((loop, false), (east.FamilySpine, east.HasProblem));
        // West was joined at spine[20], but its first point is (47.03, 11.01), so its start is
        // reported as off the spine.
        Assert.Equal("The start has moved off the spine.", west.Problem);

        // Fold takes both variants out of view, and the visible button then hides them as well.
        Press(desk, loop, "fold");
        Assert.Equal((false, false), (east.InView, west.InView));
        Press(desk, loop, "visible");
        Assert.Equal((false, false), (east.Visible, west.Visible));

        var head = desk.Parts.Workspace.OpenFile(Path.Combine(desk.Library, "Two days.gpx")).First();
        // The compound opens as a folded head holding both tracks; only its second track is listed
        // as a part, and it is not in view.
        Assert.Equal(("Two days", "2 tracks", true), (head.Name, head.Holding, head.Folded));
        Assert.Equal(["Day two"], head.Parts.Select(p => p.Name));
        Assert.False(head.Parts[0].InView);
    }

    [AvaloniaFact]
    public async Task ClosingAnEditedTrackAsksFirstAndTheSelectionLetsItGo()
    {
        using var desk = new Desk();
        await desk.Start(desk.Track("Walk.gpx", Desk.Line(20)));
        var walk = desk.Shell.Open.Single();
        // Picked on the map, not in its row: closing the row does not unpick it.
        walk.Selection = Selection.Between(3, 4);
        desk.Parts.Selection.OnMap(walk);
        desk.Parts.Commands.Points.Delete();
        // The delete raises questions that are answered here, after which the track has unsaved
        // edits.
        desk.Answer("Answer.NotNow");
        desk.Answer("Answer.LayItOut");
        Assert.True(walk.Unsaved);

        // The first close is held back by the unsaved-edits question, and KeepItOpen leaves the
        // row in place.
        Press(desk, walk, "close");
        Assert.Equal("Unsaved edits in Walk.gpx.", desk.Parts.Questions.Text);
        desk.Answer("Answer.KeepItOpen");
        Assert.Single(desk.Shell.Open);

        Press(desk, walk, "close");
        desk.Answer("Answer.CloseWithoutSaving");
        Assert.Empty(desk.Shell.Open);
        // With the only track closed, the inspector, the status text and the profile are all
        // emptied.
        Assert.Equal(("", ""), (desk.Shell.Inspector, desk.Shell.StatusRight));
        Assert.Empty(desk.Parts.Profile.Series);
    }
}
