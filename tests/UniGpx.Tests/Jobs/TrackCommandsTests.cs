/*
 * Runs the track commands through the window: split, join, reverse, and new followed by rename.
 * Family writes a spine in its own folder and lays it out. It then writes a three-point Loop
 * variant tied at two spine indices and returns both paths. Each test answers the questions the
 * command raises and checks files, paths, spine indices and what undo restores.
 * JoinEveningOntoMorning is the shared setup for the two tests on saving after a join.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 10: the track commands - new, rename, split, join, reverse - as the window runs them.</summary>
public class TrackCommandsTests
{
    /// <summary>A spine in its family folder, laid out, and a variant of it tied at two of its points.</summary>
    internal static (string Spine, string Variant) Family(Desk desk, (double Lat, double Lon, double Ele)[] spine, int from, int to)
    {
        var path = desk.Track("Walk/Walk.gpx", spine);
        // Loading and saving once puts the file in GpxDocument's own layout before it is read
        // back.
        GpxDocument.Load(path).Save(path);
        // The first track read from the file, with its points indexed as the marks will use them.
        var track = new GpxTrackMapper().Read(GpxDocument.Load(path), null)[0].Track;
        // The variant's start is tied at spine index from and its end at index to.
        var mark = new VariantMark([Outing.MarkAt(track, from, JunctionEnd.Start), Outing.MarkAt(track, to, JunctionEnd.End)]);
        // The loop leaves at the from point, turns at a corner with from's latitude and to's
        // longitude, and rejoins at the to point.
        var loop = new[] { track[from], new TrackPoint(track[from].Latitude, track[to].Longitude), track[to] };
        // Write returns the variant file's path, which the callers compare with the open Loop's
        // path.
        return (path, TrackFile.Write(new GpxTrackMapper(), path, "Loop", loop, mark));
    }

    [AvaloniaFact]
    public async Task ASplitAsksWhereAStraddlingVariantGoesAndItsUndoDeletesTheTail()
    {
        using var desk = new Desk();
        var (spine, loop) = Family(desk, Desk.Line(20), 5, 12);
        await desk.Start(spine);
        var walk = desk.Shell.Open[0];
        walk.Selection = Selection.At(8);

        // Splitting at 8 falls between the loop's ends at 5 and 12, so the command asks where Loop
        // goes.
        desk.Parts.Commands.Map.Single(c => c.Id == "track.split").Run();
        Assert.Contains("Loop", desk.Parts.Questions.Text);
        desk.Parts.Questions.Answer(1); // keep it on Walk_split, not Walk
        desk.Answer("Answer.KeepVersions");

        var tail = Path.Combine(desk.Library, "Walk_split", "Walk_split.gpx");
        Assert.True(File.Exists(tail));
        // The head keeps points 0 to 8, which is 9 points, and the tail begins at the head's point
        // 8.
        Assert.Equal(9, walk.Track.Count);
        var moved = desk.Shell.Open.Single(o => o.Name == "Loop");
        Assert.Equal(Path.Combine(desk.Library, "Walk_split", "Loop.gpx"), moved.Path);
        Assert.Equal("Walk_split", moved.FamilySpine?.Name);
        // The start, tied on the head's side, is let go; the finish is tied again in the tail's own numbering.
        Assert.Null(moved.Resolved!.Start);
        // Spine index 12 becomes 12 - 8 = 4 in the tail, whose index 0 is the old point 8.
        Assert.Equal(12 - 8, moved.Resolved.End!.Value.SpineIndex);

        // Undo deletes the tail file, puts Loop back at its first path, restores all 20 points and
        // reties the start at 5.
        desk.Parts.Editing.Undo();
        Assert.False(File.Exists(tail));
        Assert.Equal(loop, moved.Path);
        Assert.Equal((20, 5), (walk.Track.Count, moved.Resolved!.Start!.Value.SpineIndex));
    }

    [AvaloniaFact]
    public async Task JoiningATrackWithVariantsOntoAPlainOneMakesTheHeadTheirFamily()
    {
        using var desk = new Desk();
        var (spine, _) = Family(desk, Desk.Line(10, 47.1), 2, 6);
        var ride = desk.Track("Ride.gpx", Desk.Line(10));
        GpxDocument.Load(ride).Save(ride);
        await desk.Start(ride);
        desk.Parts.Workspace.OpenFile(spine, false);
        // Both tracks are picked so the join command has two tracks to order.
        desk.Shell.Picked = [.. desk.Shell.Open.Where(o => o.Name is "Ride" or "Walk")];

        desk.Parts.Commands.Workspace.Single(c => c.Id == "track.join").Run();
        // The question offers each order and a cancel, in that order.
        Assert.Equal(["Walk after Ride", "Ride after Walk", desk.Shell.Strings["Answer.CancelTheEdit"]],
            desk.Parts.Questions.Answers.Select(a => a.Caption));
        // Answer 0 puts Walk's 10 points after Ride's 10, so Walk's indices 2 and 6 become 12 and
        // 16 in the 20-point head.
        desk.Parts.Questions.Answer(0);
        desk.Answer("Answer.KeepVersions");

        var head = desk.Shell.Open.Single(o => o.Name == "Ride");
        var loop = desk.Shell.Open.Single(o => o.Name == "Loop");
        // Walk's row goes, and Ride and Loop move into a Ride family folder.
        Assert.DoesNotContain(desk.Shell.Open, o => o.Name == "Walk");
        Assert.Equal(Path.Combine(desk.Library, "Ride", "Ride.gpx"), head.Path);
        Assert.Equal(Path.Combine(desk.Library, "Ride", "Loop.gpx"), loop.Path);
        // The loop stays tied to the same points, now the head's 12th and 16th.
        Assert.Equal((20, 12, 16), (head.Track.Count, loop.Resolved!.Start!.Value.SpineIndex, loop.Resolved.End!.Value.SpineIndex));

        desk.Parts.Editing.Undo();
        // Undo returns Ride to its old path and 10 points, moves Loop back into Walk's folder and
        // reopens Walk.
        Assert.Equal((ride, 10), (head.Path, head.Track.Count));
        Assert.Equal(Path.Combine(desk.Library, "Walk", "Loop.gpx"), loop.Path);
        Assert.Contains(desk.Shell.Open, o => o.Name == "Walk");
    }

    /// <summary>Morning, Evening and Col laid out and open, and Evening joined onto Morning, not yet saved.</summary>
    static async Task<(string Morning, string Evening)> JoinEveningOntoMorning(Desk desk)
    {
        var (morning, evening, col) = (desk.Track("Morning.gpx", Desk.Line(4)), desk.Track("Evening.gpx", Desk.Line(3, 47.1)),
                                       desk.Track("Col.gpx", Desk.Line(2, 46)));
        foreach (var path in new[] { morning, evening, col }) GpxDocument.Load(path).Save(path);
        await desk.Start(morning);
        desk.Parts.Workspace.OpenFile(evening, false);
        desk.Parts.Workspace.OpenFile(col, false);
        // Morning and Evening are picked and Col is left out, so Col can be closed separately
        // afterwards.
        desk.Shell.Picked = [.. desk.Shell.Open.Where(o => o.Name != "Col")];
        desk.Parts.Commands.Workspace.Single(c => c.Id == "track.join").Run();
        // Morning is the head and keeps its path, and the join is left unsaved.
        desk.Parts.Questions.Answer(0); // Evening after Morning
        desk.Answer("Answer.KeepVersions");
        return (morning, evening);
    }

    [AvaloniaFact]
    public async Task AJoinSavedAfterAnotherRowIsClosedStillEmptiesTheJoinedFile()
    {
        using var desk = new Desk();
        var (morning, evening) = await JoinEveningOntoMorning(desk);

        desk.Shell.Picked = [desk.Shell.Open.Single(o => o.Name == "Col")];
        desk.Parts.Commands.Workspace.Single(c => c.Id == "file.close").Run();
        // Closing Col must not drop the pending join: the save writes Morning with 4 + 3 = 7
        // points and empties Evening's file.
        desk.Window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);

        Assert.Equal(7, new GpxTrackMapper().Read(GpxDocument.Load(morning), null)[0].Track.Count);
        Assert.DoesNotContain("<trkpt", File.ReadAllText(evening));
        Assert.Contains(desk.Log, line => line.EndsWith("saved Morning.gpx, as: Joined Evening onto Morning"));
    }

    [AvaloniaFact]
    public async Task AJoinsHeadClosedWithoutSavingLeavesTheJoinedFileWhole()
    {
        using var desk = new Desk();
        var (_, evening) = await JoinEveningOntoMorning(desk);

        desk.Shell.Picked = [desk.Shell.Open.Single(o => o.Name == "Morning")];
        desk.Parts.Commands.Workspace.Single(c => c.Id == "file.close").Run();
        // The head is closed without saving, so the join is never written and Evening keeps its
        // points.
        desk.Answer("Answer.CloseWithoutSaving");
        desk.Window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);

        Assert.Contains("<trkpt", File.ReadAllText(evening));
    }

    [AvaloniaFact]
    public async Task ReversingAnOutAndBackSpineAloneKeepsItsVariantTiedToTheSamePasses()
    {
        using var desk = new Desk();
        var there = Desk.Line(11);
        // Eleven points out, then the same points back without repeating the turn, make 21 points;
        // indices i and 20 - i lie at the same place, so a junction alone cannot tell which pass
        // it belongs to.
        var (spine, _) = Family(desk, [.. there, .. there.Reverse().Skip(1)], 3, 15);
        await desk.Start(spine);
        var loop = desk.Shell.Open.Single(o => o.Name == "Loop");
        desk.Shell.Picked = [desk.Shell.Open[0]];

        desk.Parts.Commands.Workspace.Single(c => c.Id == "track.reverse").Run();
        // SpineOnly reverses the spine without the variant.
        desk.Answer("Answer.SpineOnly");
        desk.Answer("Answer.KeepVersions");

        Assert.False(loop.Resolved!.IsBroken);
        // Reversal maps index i to 20 - i, so the start at 3 moves to 17 and the end at 15 moves
        // to 5, both on the same passes as before.
        Assert.Equal((17, 5), (loop.Resolved.Start!.Value.SpineIndex, loop.Resolved.End!.Value.SpineIndex));
    }

    [AvaloniaFact]
    public async Task TheNewTrackButtonMakesTheTrackThePickerNamesAndF2RenamesIt()
    {
        using var desk = new Desk();
        await desk.Start();
        var fresh = Path.Combine(desk.Library, "Fresh");
        // The picker is replaced by a function that returns the Fresh path, so no file dialog
        // opens.
        desk.Shell.PickNewTrackPath = () => Task.FromResult<string?>(fresh);

        desk.Window.WorkspaceView.NewTrackButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        desk.Answer("Answer.KeepVersions");
        // The new track opens in solo, and Escape then leaves solo.
        Assert.Equal("Fresh", desk.Shell.Solo?.Name);
        desk.Window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Null(desk.Shell.Solo);

        var list = desk.Window.WorkspaceView.Workspace;
        list.SelectedItem = desk.Shell.Open.Single();
        list.Focus();
        // F2 on the focused list opens a focused in-place name editor.
        desk.Window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
        var editor = Assert.IsType<TextBox>(desk.Window.FocusManager?.GetFocusedElement());
        editor.Text = "Dawn";
        desk.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Desk.Settle();

        // The rename replaces Fresh.gpx, so the library holds Dawn.gpx alone.
        Assert.Equal(["Dawn.gpx"], Directory.GetFiles(desk.Library, "*.gpx").Select(Path.GetFileName));
        Assert.Equal("Dawn", desk.Shell.Open.Single().Name);
    }
}
