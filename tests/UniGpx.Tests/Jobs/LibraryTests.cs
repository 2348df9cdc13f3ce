/*
 * Checks the library tree in a headless window: listing by name and kind, narrowing by search,
 * collapsing and locating, following files added on disk, and recovering when the folder is
 * missing or a new one cannot be read. OnScreen forces a layout pass and asks whether a realised
 * row for the node is effectively visible, which is false while any ancestor is folded. Reading a
 * new folder is made to block on a named pipe, so the loading overlay's Cancel can be pressed
 * mid-read.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GpxTool.Providers.Library;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 2: the library - its tree, the search, folding, locating, watching, and a folder that cannot be used.</summary>
public class LibraryTests
{
    /// <summary>Whether the tree shows this row, every row above it unfolded.</summary>
    internal static bool OnScreen(Desk desk, LibraryNode node)
    {
        // Rows are only created and measured after layout, so without this call a freshly unfolded
        // row would not be found.
        desk.Window.UpdateLayout();
        return desk.Window.LibraryView.Library.GetVisualDescendants().OfType<TreeViewItem>()
            .Any(row => row.DataContext == node && row.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task TheTreeListsTheFolderNarrowsFoldsLocatesAndFollowsTheDisk()
    {
        using var desk = new Desk { Watch = true };
        desk.Track("Walk.gpx", Desk.Line(5));
        var pass = desk.Track("Alps/Pass.gpx", Desk.Line(5));
        File.WriteAllText(Path.Combine(desk.Library, "Huts.gpx"), "<gpx xmlns=\"http://www.topografix.com/GPX/1/1\" version=\"1.1\" " +
            "creator=\"t\"><wpt lat=\"47\" lon=\"11\"><name>Hut</name></wpt></gpx>");
        // An empty .mbtiles file is still listed as a map.
        File.WriteAllBytes(Path.Combine(desk.Library, "Atlas.mbtiles"), []);
        await desk.Start();
        var view = desk.Window.LibraryView;

        // Names drop the extension and sort alphabetically, with the folder and the files
        // together.
        Assert.Equal(["Alps", "Atlas", "Huts", "Walk"], desk.Shell.Tree.Select(n => n.Name));
        Assert.Equal([null, LibraryFileKind.Map, LibraryFileKind.Waypoints, LibraryFileKind.Track], desk.Shell.Tree.Select(n => n.File?.Kind));

        view.LibrarySearchBox.Text = "pas";
        Desk.Settle();
        // Only the folder holding the match stays shown, and it is unfolded so that Pass is on
        // screen.
        Assert.Equal(["Alps"], desk.Shell.Tree.Where(n => n.Shown).Select(n => n.Name));
        Assert.True(OnScreen(desk, desk.Node("Pass")));
        view.LibrarySearchClear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Desk.Settle();
        Assert.Equal("", view.LibrarySearchBox.Text);
        Assert.All(desk.Shell.Tree, n => Assert.True(n.Shown));

        // Collapse all, then Locate unfolds the folder again to the open track's row.
        desk.Parts.Workspace.OpenFile(pass);
        view.CollapseAllButton.Command!.Execute(null);
        Assert.False(OnScreen(desk, desk.Node("Pass")));
        desk.Parts.Selection.InWorkspace([.. desk.Shell.Open]);
        // Refreshes the commands after the open track is selected, so Locate acts on it.
        desk.Parts.Commands.Refresh();
        view.LocateButton.Command!.Execute(null);
        Assert.True(OnScreen(desk, desk.Node("Pass")));
        Assert.Same(desk.Node("Pass"), view.Library.SelectedItem);

        desk.Track("Alps/Arrived.gpx", Desk.Line(5));
        // Polls until the watcher has picked up the file written on disk.
        Assert.True(await Desk.Until(() => desk.Shell.Tree[0].Children.Any(n => n.Name == "Arrived")));
    }

    [AvaloniaFact]
    public async Task AFolderNotThereAsksToLookAgainAndACancelledReadingKeepsTheLibraryInUse()
    {
        using var desk = new Desk();
        Directory.Delete(desk.Library);
        await desk.Start();
        Assert.Equal(desk.Shell.Strings.Format("Question.LibraryMissing", desk.Library), desk.Parts.Questions.Text);
        Assert.Empty(desk.Shell.Tree);

        desk.Track("Walk.gpx", Desk.Line(5));
        desk.Answer("Answer.LookAgain");
        Assert.Equal(["Walk"], desk.Shell.Tree.Select(n => n.Name));

        // The marker is a named pipe: the reading waits on it until the pipe is written, after the click.
        var other = Directory.CreateDirectory(Path.Combine(desk.Folder, "other")).FullName;
        var marker = Path.Combine(other, ".unigpx");
        // mkfifo makes a named pipe, and opening it for reading blocks until something writes to
        // it, so the reading started next hangs on the marker.
        Process.Start("mkfifo", marker).WaitForExit();
        var reading = desk.Parts.Library.OpenLibraryAsync(other);
        Assert.True(desk.Window.LibraryLoadingOverlay.IsVisible);
        desk.Window.LibraryLoadingCancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Writing unblocks the reader only after Cancel was pressed, so the reading's result must
        // be dropped.
        File.WriteAllText(marker, "format=1\n");
        await reading;
        Assert.False(desk.Window.LibraryLoadingOverlay.IsVisible);
        Assert.Equal(desk.Library, desk.Shell.Store!.Root);
        Assert.Equal(["Walk"], desk.Shell.Tree.Select(n => n.Name));

        // A reading that fails - its history cannot be made - keeps the library in use, and the status bar says so.
        var broken = Directory.CreateDirectory(Path.Combine(desk.Folder, "broken", ".git", "HEAD")).Parent!.Parent!.FullName;
        File.WriteAllText(Path.Combine(broken, ".unigpx"), "format=1\n");
        await desk.Parts.Library.OpenLibraryAsync(broken);
        Assert.Equal(desk.Library, desk.Shell.Store!.Root);
        // The status still counts the one file of the library in use.
        Assert.Equal(desk.Shell.Strings.Format("Status.Files", 1), desk.Shell.Status);
    }
}
