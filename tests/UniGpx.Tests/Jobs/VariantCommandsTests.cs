/*
 * Exercises the variant commands end to end on a headless desk, where a variant is a track kept in
 * its spine's family folder and tied to spine points by junctions. Each test lays out GPX files,
 * starts the desk and runs commands from the map or workspace command lists. The questions those
 * commands raise are answered through desk.Answer in the order they are asked. Results are read
 * back from the open rows, their resolved junctions and the library store, and undo steps are
 * checked to restore both the tracks and the folders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Shell.Views;
using static GpxTool.Tests.Jobs.TrackCommandsTests;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 11: the variants - made, taken out, dropped in, attached, repaired, declared and let go.</summary>
public class VariantCommandsTests
{
    [AvaloniaFact]
    public async Task AGpxDroppedFromOutsideOnATrackIsSavedAsItsVariantAndItsEndAttachesWhereTheSpineIsClicked()
    {
        using var desk = new Desk();
        var walk = desk.Track("Walk.gpx", Desk.Line(20));
        var outside = Path.Combine(desk.Folder, "Detour.gpx");
        File.Move(desk.Track("Detour.gpx", Desk.Line(5, 47.1)), outside);
        // Loading and saving each file once leaves both files in the form GpxDocument writes
        // before the desk starts.
        foreach (var laid in new[] { walk, outside }) GpxDocument.Load(laid).Save(laid);
        await desk.Start(walk);
        var row = desk.Window.WorkspaceView.Workspace.ContainerFromIndex(0)!;

        // The drop lands 60 by 8 pixels into the first workspace row, converted into window
        // coordinates, and carries the outside file's path as its only item.
        RowDrag.Deliver(desk.Window, row.TranslatePoint(new Point(60, 8), desk.Window)!.Value, [outside]);
        // Two answers are expected in this order, first to add the dropped file and then to keep
        // versions; the Ctrl+S after them saves.
        desk.Answer("Answer.AddIt");
        desk.Answer("Answer.KeepVersions");
        desk.Window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);

        var copy = Path.Combine(desk.Library, "Walk", "Detour.gpx");
        // Rescanning lets the store's family lookup see the files just written; the expected
        // family lists the spine, now moved into the Walk folder, before the copy.
        desk.Shell.Store!.Rescan();
        Assert.Equal([Path.Combine(desk.Library, "Walk", "Walk.gpx"), copy], desk.Shell.Store.FamilyOf(copy).Select(f => f.Path));
        var detour = desk.Shell.Open.Single(o => o.Name == "Detour");
        Assert.True(detour.NotYetAttached);

        // Attaching takes two steps: the command starts with the variant's point 0 selected, and
        // AttachTo then gives spine point 7, as a click there would.
        detour.Selection = Selection.At(0);
        desk.Parts.Commands.Map.Single(c => c.Id == "variant.attach").Run();
        desk.Parts.Commands.Variants.AttachTo(7);
        Assert.Equal(7, detour.Resolved!.Start!.Value.SpineIndex);
        Assert.True(detour.Resolved.Start.Value.IsAttached);
    }

    [AvaloniaFact]
    public async Task ARunTakenOutBecomesAVariantTiedAtBothEndsAndDetachingAJunctionLetsOneGo()
    {
        using var desk = new Desk();
        var walk = desk.Track("Walk.gpx", Desk.Line(20));
        GpxDocument.Load(walk).Save(walk);
        await desk.Start(walk);
        var spine = desk.Shell.Open[0];
        spine.Selection = Selection.Between(4, 9);

        // Taking the run out moves the spine into a Walk folder of the library, as its new path
        // shows.
        desk.Parts.Commands.Map.Single(c => c.Id == "variant.takeOut").Run();
        desk.Answer("Answer.KeepVersions");

        var variant = desk.Shell.Open.Single(o => o.Name == "Walk_variant");
        Assert.Equal((16, Path.Combine(desk.Library, "Walk", "Walk.gpx")), (spine.Track.Count, spine.Path));
        // Points 4 to 9 inclusive are six points. The spine keeps 4 and 9 and drops the four
        // between them, so 20 points become 16, and old point 9 becomes spine index 5, where the
        // variant's end is tied.
        Assert.Equal((6, 4, 5), (variant.Track.Count, variant.Resolved!.Start!.Value.SpineIndex, variant.Resolved.End!.Value.SpineIndex));

        // Spine index 5 is the end junction, so detaching there frees only the variant's end.
        spine.Selection = Selection.At(5);
        desk.Parts.Commands.Map.Single(c => c.Id == "variant.detach").Run();
        Assert.Null(variant.Resolved!.End);
        Assert.True(variant.Resolved.Start!.Value.IsAttached);

        // The two undos revert the detach and then the take-out: the 20 points and the original
        // path come back, the variant closes and the family folder is removed.
        desk.Parts.Editing.Undo();
        desk.Parts.Editing.Undo();
        Assert.Equal((20, walk), (spine.Track.Count, spine.Path));
        Assert.DoesNotContain(desk.Shell.Open, o => o.Name == "Walk_variant");
        Assert.False(Directory.Exists(Path.Combine(desk.Library, "Walk")));
    }

    [AvaloniaFact]
    public async Task ABrokenJunctionOffersItsRepairsInTheInspectorAndEachMendsIt()
    {
        using var desk = new Desk();
        var line = Desk.Line(20);
        var (spine, _) = Family(desk, line, 5, 12);
        File.Delete(spine);
        // The spine is rewritten without point 12 (the first 12 points plus those from 13 on, 19
        // in all), which leaves the loop's end resolving as Reordered.
        GpxDocument.Load(desk.Track("Walk/Walk.gpx", [.. line.Take(12), .. line.Skip(13)])).Save(spine);
        await desk.Start(spine);
        var loop = desk.Shell.Open.Single(o => o.Name == "Loop");
        Assert.Equal(JunctionState.Reordered, loop.Resolved!.End!.Value.State);

        desk.Window.WorkspaceView.Workspace.SelectedItem = loop;
        // Finds the inspector's one button whose label is the string key formatted with the given
        // names, or with the default finish phrase when none are given; Single fails if that
        // repair is absent or appears twice.
        Button Repair(string key, params object[] names) => desk.Window.RepairInspector.Children.OfType<Button>()
            .Single(b => (string)b.Content! == desk.Shell.Strings.Format(key, names.Length > 0 ? names : ["the finish of Loop"]));
        // Putting the point back returns the spine to 20 points, with the loop's end attached at
        // 12.
        Repair("Repair.PutBack", "Walk", "the finish of Loop").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        desk.Answer("Answer.KeepVersions");
        Assert.Equal((20, 12), (desk.Shell.Open[0].Track.Count, loop.Resolved!.End!.Value.SpineIndex));
        Assert.True(loop.Resolved.End.Value.IsAttached);

        desk.Parts.Editing.Undo();
        // Clearing and then reselecting the row after an undo makes the inspector list its repairs
        // again for the restored state.
        desk.Window.WorkspaceView.Workspace.SelectedItem = null;
        desk.Window.WorkspaceView.Workspace.SelectedItem = loop;
        // Link reshapes the loop to 4 points, with its end at spine index 12.
        Repair("Repair.Link").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal((4, 12), (loop.Track.Count, loop.Resolved!.End!.Value.SpineIndex));

        desk.Parts.Editing.Undo();
        desk.Window.WorkspaceView.Workspace.SelectedItem = null;
        desk.Window.WorkspaceView.Workspace.SelectedItem = loop;
        // Detaching the ends drops the end junction, and with it the broken state.
        Repair("Command.DetachEnds").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Null(loop.Resolved!.End);
        Assert.False(loop.Resolved.IsBroken);
    }

    [AvaloniaFact]
    public async Task APlainTrackMeetingAnOpenedSpineIsOfferedAsItsVariant()
    {
        using var desk = new Desk();
        var line = Desk.Line(20);
        var spine = desk.Track("Walk/Walk.gpx", line);
        // The plain Loop file starts on spine point 5, leaves the line through one point off it,
        // and rejoins it at point 12.
        desk.Track("Walk/Loop.gpx", [line[5], (47.2, 11.3, 600), line[12]]);
        await desk.Start(spine);

        // Opening the spine raises a question naming Loop; the three answers follow in the order
        // the questions come.
        Assert.Contains("Loop", desk.Parts.Questions.Text);
        desk.Answer("Answer.Declare");
        desk.Answer("Answer.KeepVersions");
        desk.Answer("Answer.LayItOut");

        var loop = desk.Shell.Open.Single(o => o.Name == "Loop");
        // The declared loop's junctions sit at the spine indices of the two points it shares with
        // the spine.
        Assert.Equal(("Walk", 5, 12), (loop.FamilySpine?.Name, loop.Resolved!.Start!.Value.SpineIndex, loop.Resolved.End!.Value.SpineIndex));
    }

    [AvaloniaFact]
    public async Task APlainTrackMadeAVariantMovesIntoTheFamilyAndTakenOutMovesBack()
    {
        using var desk = new Desk();
        var (spine, _) = Family(desk, Desk.Line(20), 5, 12);
        var ride = desk.Track("Ride.gpx", Desk.Line(8, 47.1));
        GpxDocument.Load(ride).Save(ride);
        await desk.Start(spine);
        var row = desk.Parts.Workspace.OpenFile(ride, false).Single();
        // Picked holds both the track to demote and the spine it is to join.
        desk.Shell.Picked = [row, desk.Shell.Open[0]];

        desk.Parts.Commands.Workspace.Single(c => c.Id == "variant.demote").Run();
        desk.Answer("Answer.KeepVersions");
        // Demoting moves the file into the spine's Walk folder and brings it into the family, but
        // not yet attached.
        Assert.Equal((Path.Combine(desk.Library, "Walk", "Ride.gpx"), "Walk"), (row.Path, row.FamilySpine?.Name));
        Assert.True(row.NotYetAttached);

        desk.Shell.Picked = [row];
        desk.Parts.Commands.Workspace.Single(c => c.Id == "variant.leave").Run();
        // Leaving moves the file back to its original path and clears both its family and its
        // track's variant tie.
        Assert.Equal((ride, null), (row.Path, row.FamilySpine));
        Assert.Null(row.Track.Variant);
    }
}
