using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GpxTool.Gpx;
using GpxTool.Shell.ViewModels;
using Waypoint = GpxTool.Core.Waypoint;
using WaypointCollection = GpxTool.Core.WaypointCollection;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 12: waypoint files - open, add on the map, edit in the inspector, drag, delete, move between files, save.</summary>
public class WaypointsTests
{
    [AvaloniaFact]
    public async Task AWaypointAddedOnTheMapIsNamedEditedDraggedMovedAndSavedWithCtrlS()
    {
        using var desk = new Desk();
        var marks = Waypoints(desk, "Marks.gpx", ("Hut", 47.005, 11.005));
        var other = Waypoints(desk, "Other.gpx", ("Car", 47.015, 11.002));
        await desk.Start();
        var huts = desk.Parts.Waypoints.OpenFile(marks)!;
        var cars = desk.Parts.Waypoints.OpenFile(other)!;
        // Other was opened second and is the default here, so new waypoints go to it.
        Assert.Same(cars, desk.Shell.DefaultWaypointFile);

        // The map's menu adds a waypoint where it was pressed: the file is laid out, then the name typed.
        desk.Shell.RightPlace = (47.01, 11.01);
        MapCommand(desk, "waypoint.new");
        desk.Answer("Answer.LayItOut");
        var editor = desk.Window.MapView.WaypointEditor;
        Assert.True(editor.IsVisible);
        editor.Text = "Spring";
        // Enter commits the typed name.
        desk.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Desk.Settle();
        Assert.Equal(["Car", "Spring"], cars.Collection.Waypoints.Select(w => w.Name));
        // The new waypoint is the second in Other and is selected.
        Assert.Equal(new WaypointRow(cars, 1), desk.Shell.SelectedWaypoint);

        // Escape on the next one's name drops it: the editor answers this naming only.
        MapCommand(desk, "waypoint.new");
        editor.Text = "Stray";
        desk.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Desk.Settle();
        Assert.Equal(["Car", "Spring"], cars.Collection.Waypoints.Select(w => w.Name));

        // The inspector renames it, gives it a symbol and a note, and sends it to the other file.
        var inspector = desk.Window.WaypointInspector;
        Assert.True(inspector.IsVisible);
        var name = inspector.Children.OfType<TextBox>().Single(t => t.Name == "WaypointName");
        name.Focus();
        name.Text = "Well";
        // Enter in the name box commits the rename.
        desk.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        inspector.Children.OfType<ComboBox>().Single(c => c.Name == "WaypointIcon").SelectedItem = "Restaurant";
        var note = inspector.Children.OfType<TextBox>().Single(t => t.Name == "WaypointNote");
        note.Focus();
        note.Text = "cold";
        // Focus leaves the note before the check, as it would when a user moves on.
        name.Focus();
        Desk.Settle();
        // All of position, name, note and symbol must match.
        Assert.Equal(new Waypoint(47.01, 11.01, name: "Well", note: "cold", symbol: "Restaurant"), cars.Collection[1]);
        // Picking another file in this box moves the waypoint there. Marks is not laid out yet, so
        // that is asked first.
        inspector.Children.OfType<ComboBox>().Single(c => c.Name == "WaypointFile").SelectedItem = huts;
        desk.Answer("Answer.LayItOut");
        Assert.Equal(["Car"], cars.Collection.Waypoints.Select(w => w.Name));
        Assert.Equal(["Hut", "Well"], huts.Collection.Waypoints.Select(w => w.Name));

        // Dragged on the map, it stands where it was let go.
        Click(desk, Gutter(desk, huts, "target"));
        var from = desk.OnMap(47.01, 11.01);
        var to = from + new Point(40, 30);
        desk.Window.MouseDown(from, MouseButton.Left);
        // A move halfway along before the final one, so the gesture is a drag rather than a jump.
        desk.Window.MouseMove(from + new Point(20, 15));
        desk.Window.MouseMove(to);
        desk.Window.MouseUp(to, MouseButton.Left);
        Desk.Settle();
        // Read back from the stored latitude and longitude, so the landing is checked after the
        // round trip.
        var landed = desk.OnMap(huts.Collection[1].Latitude, huts.Collection[1].Longitude) - to;
        // Within 2 px, summing the x and y offsets.
        Assert.True(Math.Abs(landed.X) + Math.Abs(landed.Y) < 2, $"landed {landed} off");

        // Delete takes the selected waypoint; Ctrl+S writes both files.
        desk.Window.WorkspaceView.WaypointFiles.SelectedItem = new WaypointRow(cars, 0);
        desk.Window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        // One Ctrl+S saves both files: Other loses Car and Marks gains Well.
        desk.Window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Desk.Settle();

        Assert.Empty(Read(other).Waypoints);
        var kept = Read(marks);
        Assert.Equal(["Hut", "Well"], kept.Waypoints.Select(w => w.Name));
        Assert.Equal(("cold", "Restaurant"), (kept[1].Note, kept[1].Symbol));
        Assert.False(huts.Unsaved || cars.Unsaved);
    }

    [AvaloniaFact]
    public async Task TheGuttersHideAWaypointLockItsFileAndCloseIt()
    {
        using var desk = new Desk();
        var marks = Waypoints(desk, "Marks.gpx", ("Hut", 47.008, 11.008), ("Lake", 47.012, 11.012), ("Top", 47.02, 11.02), ("Foot", 47, 11));
        var other = Waypoints(desk, "Other.gpx", ("Car", 47.015, 11.002));
        await desk.Start();
        var cars = desk.Parts.Waypoints.OpenFile(other)!;
        var huts = desk.Parts.Waypoints.OpenFile(marks)!;
        ((TreeViewItem)desk.Window.WorkspaceView.WaypointFiles.ContainerFromItem(huts)!).IsExpanded = true;
        // Layout runs so the expanded rows' containers are made before they are searched.
        desk.Window.UpdateLayout();
        Click(desk, Gutter(desk, huts, "target"));
        var (hut, lake) = (desk.OnMap(47.008, 11.008), desk.OnMap(47.012, 11.012));

        // A hidden waypoint is neither drawn nor picked on the map; a shown one is.
        Click(desk, Gutter(desk, huts.Waypoints[1], "visible"));
        Assert.False(huts.Drawn(1));
        desk.Window.MouseDown(lake, MouseButton.Left);
        desk.Window.MouseUp(lake, MouseButton.Left);
        // The press on the hidden Lake selects nothing.
        Assert.Null(desk.Shell.SelectedWaypoint);
        desk.Window.MouseDown(hut, MouseButton.Left);
        desk.Window.MouseUp(hut, MouseButton.Left);
        Assert.Equal(new WaypointRow(huts, 0), desk.Shell.SelectedWaypoint);
        Click(desk, Gutter(desk, huts.Waypoints[1], "visible"));
        Assert.True(huts.Drawn(1));

        // A locked file takes no new waypoint; its eye hides it whole.
        Click(desk, Gutter(desk, huts, "lock"));
        Assert.Equal(desk.Shell.Strings["Refusal.WaypointFileLocked"], Refusal(desk, "waypoint.new"));
        // Once the file is hidden as well, the refusal names the hidden state rather than the
        // lock.
        Click(desk, Gutter(desk, huts, "visible"));
        Assert.Equal(desk.Shell.Strings["Refusal.WaypointFileHidden"], Refusal(desk, "waypoint.new"));

        // Its close button closes it, and new waypoints go to the file still open.
        Click(desk, Gutter(desk, huts, "close"));
        // Only Other is left open, and it is the default again.
        Assert.Equal([cars], desk.Shell.OpenWaypoints);
        Assert.Same(cars, desk.Shell.DefaultWaypointFile);
    }

    /// <summary>Why the map's menu refuses that row, read as the menu opens.</summary>
    private static string? Refusal(Desk desk, string id)
    {
        // Refreshed first, since the refusal is worked out at refresh, as when the menu opens.
        desk.Parts.Commands.Refresh();
        return desk.Parts.Commands.Map.Single(c => c.Id == id).Refusal;
    }

    /// <summary>Writes a waypoint file under the library.</summary>
    private static string Waypoints(Desk desk, string name, params (string Name, double Lat, double Lon)[] points)
    {
        var path = Path.Combine(desk.Library, name);
        // Invariant culture keeps the decimal point a dot in the coordinates.
        File.WriteAllText(path, "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"test\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
            string.Concat(points.Select(p => string.Format(CultureInfo.InvariantCulture,
                "<wpt lat=\"{0}\" lon=\"{1}\"><name>{2}</name></wpt>", p.Lat, p.Lon, p.Name))) + "</gpx>");
        return path;
    }

    private static WaypointCollection Read(string path) => new GpxWaypointMapper().Read(GpxDocument.Load(path)).Collection;

    /// <summary>Runs a row of the map's menu, as a click on it would once it is not refused.</summary>
    private static void MapCommand(Desk desk, string id)
    {
        // Asserted first so a refused row fails the test here instead of executing anyway.
        Assert.Null(Refusal(desk, id));
        desk.Parts.Commands.Map.Single(c => c.Id == id).Command.Execute(null);
        Desk.Settle();
    }

    /// <summary>The gutter button of that tag on the row of a file or a waypoint in the Waypoint files list.</summary>
    private static Control Gutter(Desk desk, object row, string tag) =>
        desk.Window.WorkspaceView.WaypointFiles.GetVisualDescendants().OfType<Button>()
            .Single(b => Equals(b.DataContext, row) && Equals(b.Tag, tag));

    /// <summary>A left click in the middle of a control, as the mouse makes it.</summary>
    private static void Click(Desk desk, Control control)
    {
        // The control's centre, in window coordinates, where the mouse events are raised.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), desk.Window)!.Value;
        desk.Window.MouseDown(at, MouseButton.Left);
        desk.Window.MouseUp(at, MouseButton.Left);
        Desk.Settle();
    }

}
