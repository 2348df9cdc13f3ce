using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 17: a GPS plugged in as a drive - its tree, sending library files to it, importing from it.</summary>
public class DevicesTests
{
    [AvaloniaFact]
    public async Task APluggedGpsShowsItsTreeTakesAFolderGivesItsFilesBackAndLeavesWhenUnplugged()
    {
        using var desk = new Desk();
        var hike = desk.Track("Hike.gpx", Desk.Line(5));
        desk.Track("Trips/Day.gpx", Desk.Line(5, 46));
        var drive = Path.Combine(desk.Folder, "ETREX");
        var gpx = Directory.CreateDirectory(Path.Combine(drive, "Garmin", "GPX")).FullName;
        File.Copy(hike, Path.Combine(gpx, "Hike.gpx"));
        File.Copy(hike, Path.Combine(gpx, "Ride.gpx"));
        File.WriteAllText(Path.Combine(gpx, "notes.txt"), "kept on the unit");
        var run = Path.Combine(Directory.CreateDirectory(Path.Combine(drive, "Garmin", "Activities")).FullName, "Run.gpx");
        File.Copy(hike, run);
        await desk.Start();

        // A look at the drives, as the window polls them, finds the GPS; its tree holds its tracks.
        var plugged = new List<string> { drive };
        // The device list is read through this closure, so clearing the list later reads as the
        // GPS being unplugged.
        var devices = new DevicesViewModel(desk.Shell, () => plugged, desk.Window.ConsoleView.Log);
        // Look hands back a step, which is run here at once, as the window's poll would run it.
        devices.Look()!();
        var device = Assert.Single(desk.Shell.Devices);
        Assert.Equal(["Activities", "GPX"], device.Children.Select(n => n.Name));
        // notes.txt is no GPX, so it is not among the tree's rows.
        Assert.Equal(["Hike", "Ride"], Child(device, "GPX").Children.Select(n => n.Name));
        Assert.Equal(1, desk.Window.LibraryView.DeviceTree.ItemCount);

        // The library's "send to" row copies a folder under the device's send folder.
        desk.Window.LibraryView.Library.SelectedItem = desk.Shell.Tree.Single(n => n.Name == "Trips");
        desk.Parts.Commands.Refresh();
        // The only send row is for the only plugged device.
        var send = Assert.Single(desk.Parts.Commands.SendRows);
        Assert.Null(send.Refusal);
        send.Command.Execute(null);
        // The send finishes off the UI thread, so the test waits for its log line.
        await Desk.Until(() => desk.Log.Any(l => l.Contains("sent 1 file to ETREX")));
        Assert.True(File.Exists(Path.Combine(gpx, "Trips", "Day.gpx")));
        Assert.Contains("Trips", Child(desk.Shell.Devices[0], "GPX").Children.Select(n => n.Name));

        // Imported, the send folder comes back to the library's root and the rest to the inbox:
        // asked first about the file that is no GPX, then about the tracks already there.
        device = desk.Shell.Devices[0];
        Pick(desk.Window.LibraryView.DeviceTree, Child(device, "GPX"), Child(Child(device, "Activities"), "Run"));
        desk.Parts.Commands.Refresh();
        Assert.Null(desk.Parts.Commands.Devices.Single(c => c.Id == "device.import").Refusal);
        desk.Parts.Commands.Devices.Single(c => c.Id == "device.import").Command.Execute(null);
        // The first question is about notes.txt, and "GPX only" leaves it on the unit.
        desk.Answer("Answer.GpxOnly");
        // The second question is about names the library already holds, and "keep both" numbers
        // the copies.
        desk.Answer("Answer.KeepBoth");
        Assert.True(File.Exists(Path.Combine(desk.Library, "Ride.gpx")));
        // Hike.gpx is already in the library, so the copy is numbered. Ride.gpx is new and keeps
        // its name.
        Assert.True(File.Exists(Path.Combine(desk.Library, "Hike_2.gpx")));
        // Day.gpx came from the library in the send above, so it comes back numbered too.
        Assert.True(File.Exists(Path.Combine(desk.Library, "Trips", "Day_2.gpx")));
        // Run.gpx lies outside the send folder, so it goes to the inbox and not to the library's
        // root.
        Assert.True(File.Exists(Path.Combine(desk.Shell.Settings.InboxFolder(desk.Library), "Run.gpx")));
        Assert.False(File.Exists(Path.Combine(desk.Library, "notes.txt")));

        // A device file dragged onto a library folder lands in it.
        desk.Shell.Devices[0].IsExpanded = true;
        var ride = Row(desk.Window.LibraryView.DeviceTree, Child(desk.Shell.Devices[0], "GPX"), "Ride");
        var trips = Row(desk.Window.LibraryView.Library, desk.Shell.Tree.Single(n => n.Name == "Trips"));
        desk.Window.MouseDown(ride, MouseButton.Left);
        // The pointer moves off the row first, so the press becomes a drag before it reaches the
        // folder.
        desk.Window.MouseMove(ride + new Point(0, -20));
        desk.Window.MouseMove(trips);
        desk.Window.MouseUp(trips, MouseButton.Left);
        Desk.Settle();
        Assert.True(File.Exists(Path.Combine(desk.Library, "Trips", "Ride.gpx")));

        // Unplugged, it leaves the tree and the library's menu.
        plugged.Clear();
        devices.Look()!();
        Assert.Empty(desk.Shell.Devices);
        Assert.Empty(desk.Parts.Commands.SendRows);
    }

    private static LibraryNode Child(LibraryNode node, string name) => node.Children.Single(n => n.Name == name);

    /// <summary>Picks rows of a tree, as ctrl-clicks would.</summary>
    private static void Pick(TreeView tree, params LibraryNode[] rows)
    {
        // Cleared first, so only the given rows end up picked.
        tree.SelectedItems.Clear();
        foreach (var row in rows) tree.SelectedItems.Add(row);
        Desk.Settle();
    }

    /// <summary>The middle of a row of a tree, in the window's pixels, its folder unfolded first.</summary>
    private static Point Row(TreeView tree, LibraryNode folder, string? name = null)
    {
        // A child's row exists only once its folder is unfolded.
        if (name is not null) folder.IsExpanded = true;
        // Lays the tree out, so the rows of a folder just unfolded are there to search.
        tree.UpdateLayout();
        var row = tree.GetVisualDescendants().OfType<TreeViewItem>().First(i => i.DataContext == (name is null ? folder : Child(folder, name)));
        var header = row.GetVisualDescendants().OfType<ContentPresenter>().First();
        // Mouse input is given in the window's coordinates, so the header's centre is translated
        // to the top level.
        return header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), TopLevel.GetTopLevel(tree)!)!.Value;
    }
}
