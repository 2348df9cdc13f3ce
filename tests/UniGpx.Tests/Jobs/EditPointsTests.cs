using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 7: points picked on the map, the keys and the map's menu that edit them, undo, and the save that records a version.</summary>
public class EditPointsTests
{
    const RawInputModifiers None = RawInputModifiers.None;

    /// <summary>
    /// Control is the default because most edit keys are ctrl shortcuts. Delete passes None.
    /// </summary>
    static void Key(Desk desk, Key key, RawInputModifiers keys = RawInputModifiers.Control)
    {
        desk.Window.KeyPress(key, keys);
        desk.Window.KeyRelease(key, keys);
        Desk.Settle();
    }

    /// <summary>Runs a row of the map's menu as the menu would: not at all where it refuses, which it returns.</summary>
    static string? Menu(Desk desk, string id)
    {
        // The refusals are worked out afresh for the current selection before the row is read.
        desk.Parts.Commands.RefreshMap();
        var row = desk.Parts.Commands.Map.Single(c => c.Id == id);
        if (row.Refusal is null) row.Command.Execute(null);
        Desk.Settle();
        // A refused row is never run; a non-null return shows it was refused.
        return row.Refusal;
    }

    [AvaloniaFact]
    public async Task PointsPickedOnTheMapAreEditedUndoneAndSavedAsAVersionEachFileMadeFitFirst()
    {
        using var desk = new Desk();
        var path = desk.Track("Walk.gpx", Desk.Line(20));
        await desk.Start(path);
        var walk = desk.Shell.Open[0];

        desk.Gesture(MouseButton.Left, None, desk.OnMap(walk, 5));
        // A click on 5 and a shift-click on 9 pick 5 to 9, both ends included.
        desk.Gesture(MouseButton.Left, RawInputModifiers.Shift, desk.OnMap(walk, 9));
        Assert.Equal(Selection.Between(5, 9), walk.Selection);
        Key(desk, Avalonia.Input.Key.Delete, None);
        // The first edit asks about keeping versions, then the question answered with "LayItOut".
        desk.Answer("Answer.KeepVersions");
        desk.Answer("Answer.LayItOut");
        // Deleting 5 to 9 removes five points: 20 - 5 = 15.
        Assert.Equal(15, walk.Track.Count);
        Key(desk, Avalonia.Input.Key.Z);
        Assert.Equal(20, walk.Track.Count);
        // Redo brings the delete back, so the track holds 15 points again.
        Key(desk, Avalonia.Input.Key.Y);

        // a box from off the track around points 2 to 4, cut; a sweep along 7 to 9, pasted in front of
        var (two, four) = (desk.OnMap(walk, 2), desk.OnMap(walk, 4));
        // The press starts 40 px left of point 2, off the track, so the drag draws a box. The box
        // ends 5 px past point 4.
        desk.Gesture(MouseButton.Left, None, new(two.X - 40, four.Y - 5), new(two.X - 20, two.Y), new(four.X + 5, two.Y + 5));
        Assert.Equal(Selection.Between(2, 4), walk.Selection);
        Key(desk, Avalonia.Input.Key.X);
        // Cutting 2 to 4 leaves 15 - 3 = 12 points and puts 3 on the clipboard.
        Assert.Equal((12, 3), (walk.Track.Count, desk.Shell.Clipboard.Length));
        // This press starts on a point, so the drag sweeps along the track instead.
        desk.Gesture(MouseButton.Left, None, desk.OnMap(walk, 7), desk.OnMap(walk, 8), desk.OnMap(walk, 9));
        Assert.Equal(Selection.Between(7, 9), walk.Selection);
        // Insert is refused while 7 to 9 are picked.
        Assert.NotNull(Menu(desk, "selection.insert"));
        Key(desk, Avalonia.Input.Key.V);
        Assert.Equal(15, walk.Track.Count);
        // The paste goes in front of 7: 12 + 3 = 15, and point 7 is the first cut point, original
        // point 2.
        Assert.Equal(Desk.Line(20)[2].Lat, walk.Track[7].Latitude, 9);

        // a click on a line, off its points by more than a point's reach, picks the segment
        var (ten, eleven) = (desk.OnMap(walk, 10), desk.OnMap(walk, 11));
        // The click lands 13 px from point 10 towards 11. That is too far from both points to pick
        // either, but still on the line.
        desk.Gesture(MouseButton.Left, None, ten + (eleven - ten) * (13 / Avalonia.Point.Distance(ten, eleven)));
        Assert.Equal(Selection.Between(10, 11), walk.Selection);
        Menu(desk, "selection.insert");
        // Insert on a segment adds its midpoint. The old 11 is now 12, so the new 11 is the mean
        // of 10 and 12.
        Assert.Equal((walk.Track[10].Latitude + walk.Track[12].Latitude) / 2, walk.Track[11].Latitude, 9);
        walk.Selection = Selection.At(13);
        // From a single point at 13, "to start" widens the pick to 0-13.
        Menu(desk, "selection.toStart");
        Assert.Equal(Selection.Between(0, 13), walk.Selection);
        var first = walk.Track[0];
        Menu(desk, "selection.reverse");
        // Reversing 0-13 moves its first point to its last place.
        Assert.Equal(first, walk.Track[13]);
        walk.Selection = Selection.Between(3, 12);
        // Trimming to 3-12 keeps 10 points; the saved file is checked for exactly that.
        Menu(desk, "selection.trim");
        Key(desk, Avalonia.Input.Key.S);

        Assert.False(walk.Unsaved);
        Assert.Equal(10, GpxDocument.Load(path).Xml.Descendants().Count(e => e.Name.LocalName == "trkpt"));
        // The version's description lists the unsaved edits in the order they were made.
        Assert.StartsWith("Deleted points 5-9, Cut 3 points at 2-4, Pasted", desk.Parts.Editing.History!.Versions(path)[0].Description);

        // the saved edit undone is what the next version says
        Key(desk, Avalonia.Input.Key.Z);
        Key(desk, Avalonia.Input.Key.S);
        Assert.StartsWith("Undid trimmed to 3-12", desk.Parts.Editing.History!.Versions(path)[0].Description);

        // a foreign file is converted beside itself, a compound separated, before either is edited
        var kml = Path.Combine(desk.Library, "Ride.kml");
        File.WriteAllText(kml, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Placemark><LineString>" +
            "<coordinates>11,47 11.001,47.001 11.002,47.002</coordinates></LineString></Placemark></kml>");
        var compound = desk.Track("Two.gpx", Desk.Line(4));
        // A second trk makes the file hold two tracks.
        File.WriteAllText(compound, File.ReadAllText(compound).Replace("</trk>", "</trk><trk><name>B</name><trkseg>" +
            "<trkpt lat=\"46\" lon=\"11\"/><trkpt lat=\"46.001\" lon=\"11\"/></trkseg></trk>"));
        var was = File.ReadAllText(compound);
        // Rescanned so the library sees the two files written after the start.
        desk.Parts.Library.Rescan();
        var ride = desk.Parts.Workspace.OpenFile(kml)[0];
        ride.Selection = Selection.At(1);
        Key(desk, Avalonia.Input.Key.Delete, None);
        desk.Answer("Answer.ConvertIt");
        // Deleting one of three coordinates leaves 2, in a .gpx written beside the .kml.
        Assert.Equal((".gpx", 2), (Path.GetExtension(ride.Path), ride.Track.Count));
        Assert.True(File.Exists(kml));

        desk.Parts.Workspace.OpenFile(compound)[0].Selection = Selection.At(1);
        Key(desk, Avalonia.Input.Key.Delete, None);
        desk.Answer("Answer.OneFilePerTrack");
        // The file with two tracks stays byte for byte; its tracks are written to Two_parts
        // instead.
        Assert.Equal(was, File.ReadAllText(compound));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(desk.Library, "Two_parts"), "*.gpx").Length);
        Assert.Equal(4, desk.Shell.Open.Single(o => o.Name == "Two").Track.Count);
    }
}
