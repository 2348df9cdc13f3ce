using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GpxTool.Providers.History;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 4: the library's file work - new folder, rename, duplicate, cut and paste, delete, drag, reveal.</summary>
public class LibraryFilesTests
{
    /// <summary>Picks these rows in the tree, as a click would, and runs the library's command.</summary>
    private static void Run(Desk desk, string id, params string[] picked)
    {
        var tree = desk.Window.LibraryView.Library;
        // Cleared first, so rows picked by an earlier call do not carry into this command.
        tree.SelectedItems.Clear();
        foreach (var name in picked) tree.SelectedItems.Add(desk.Node(name));
        desk.Parts.Commands.Library.Single(c => c.Id == id).Run();
        // Lets the command's work land before the caller checks the disk or the tree.
        Desk.Settle();
    }

    /// <summary>Types a name into the row being renamed in place, and presses Enter.</summary>
    private static void Type(Desk desk, string name)
    {
        // Only the row in edit shows its RowEditor, so exactly one visible editor is expected.
        var editor = desk.Window.LibraryView.Library.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "RowEditor" && t.IsVisible);
        editor.Text = name;
        desk.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Desk.Settle();
    }

    private static string In(Desk desk, string relative) => Path.Combine(desk.Library, relative);

    /// <summary>
    /// A point over a row's name label in window coordinates, 10 px in from its left and halfway
    /// down. The layout is updated first so rows just added or unfolded have bounds.
    /// </summary>
    private static Point Middle(Desk desk, string name)
    {
        desk.Window.UpdateLayout();
        var row = desk.Window.LibraryView.Library.GetVisualDescendants().OfType<TreeViewItem>().First(r => r.DataContext == desk.Node(name));
        var label = row.GetVisualDescendants().OfType<Control>().First(c => c.Name == "RowName");
        return label.TranslatePoint(new Point(10, label.Bounds.Height / 2), desk.Window)!.Value;
    }

    [AvaloniaFact]
    public async Task FoldersAndFilesAreMadeRenamedDuplicatedMovedAndDeletedFromTheTree()
    {
        // The watcher is on so its re-reading of the folder races the in-place editor, as it would
        // in use.
        using var desk = new Desk { Watch = true };
        desk.Track("Walk.gpx", Desk.Line(5));
        var pass = desk.Track("Alps/Pass.gpx", Desk.Line(5));
        desk.Track("Ridge/Ridge.gpx", Desk.Line(5));
        // The ug:variantOf extension makes Ridge_b a variant in Ridge's family, so the whole
        // family moves together.
        File.WriteAllText(In(desk, "Ridge/Ridge_b.gpx"), "<gpx xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:ug=\"urn:unigpx:gpx:1\" version=\"1.1\" " +
            "creator=\"t\"><trk><name>b</name><extensions><ug:variantOf/></extensions><trkseg><trkpt lat=\"47\" lon=\"11\"/></trkseg></trk></gpx>");
        await desk.Start();

        // The new folder's name is typed in place, and the watcher reading the folder it made does not take the box away.
        Run(desk, "library.newFolder", "Alps");
        // A second gives the watcher time to see the new folder and refresh the tree before the
        // name is typed.
        await Task.Delay(1000);
        Type(desk, "Dolomites");
        Assert.True(Directory.Exists(In(desk, "Alps/Dolomites")));

        // F2 over the tree renames the picked file in place.
        desk.Window.LibraryView.Library.SelectedItem = desk.Node("Walk");
        // The tree needs focus for F2 to reach it.
        desk.Window.LibraryView.Library.Focus();
        desk.Window.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
        Type(desk, "Stroll");
        Assert.True(File.Exists(In(desk, "Stroll.gpx")));

        // A family is duplicated whole, its spine named after its new folder; cut and pasted, it moves whole.
        Run(desk, "library.duplicate", "Ridge");
        // The copy's folder takes the _2 suffix and its spine follows it, while the variant keeps
        // its own name.
        Assert.True(File.Exists(In(desk, "Ridge_2/Ridge_2.gpx")) && File.Exists(In(desk, "Ridge_2/Ridge_b.gpx")));
        Run(desk, "library.cut", "Ridge_2");
        Run(desk, "library.paste", "Dolomites");
        Assert.True(File.Exists(In(desk, "Alps/Dolomites/Ridge_2/Ridge_b.gpx")));
        Assert.False(Directory.Exists(In(desk, "Ridge_2")));

        // Deleting asks first, and an open file is not deleted at all.
        desk.Parts.Workspace.OpenFile(pass);
        Run(desk, "library.delete", "Pass");
        // No question is raised for an open file; the delete is refused outright.
        Assert.False(desk.Parts.Questions.Asking);
        Assert.True(File.Exists(pass));
        Run(desk, "library.delete", "Stroll");
        // The file stays until the question is answered.
        Assert.True(File.Exists(In(desk, "Stroll.gpx")));
        desk.Answer("Answer.Delete");
        Assert.False(File.Exists(In(desk, "Stroll.gpx")));
    }

    [AvaloniaFact]
    public async Task ARowDraggedOntoAFolderMovesIntoItAndRevealShowsItInTheFileManager()
    {
        using var desk = new Desk();
        desk.Track("Walk.gpx", Desk.Line(5));
        Directory.CreateDirectory(In(desk, "Alps"));
        await desk.Start();

        var from = Middle(desk, "Walk");
        var onto = Middle(desk, "Alps");
        desk.Window.MouseDown(from, MouseButton.Left);
        // A short move first turns the press into a drag before the pointer travels to the folder.
        desk.Window.MouseMove(from + new Point(0, -10));
        desk.Window.MouseMove(onto);
        desk.Window.MouseUp(onto, MouseButton.Left);
        Desk.Settle();
        Assert.True(File.Exists(In(desk, "Alps/Walk.gpx")));

        // The stand-in for the file manager, found on PATH as explorer.exe, lists the folder with the file picked.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "UniGpx.sln"))) root = Path.GetDirectoryName(root)!;
        var shown = Path.Combine(desk.Folder, "explorer.txt");
        var path = Environment.GetEnvironmentVariable("PATH");
        // Put in front of PATH so this explorer is found before any other.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "explorer") + Path.PathSeparator + path);
        // EXPLORER_LOG names the file the program writes what it was asked to show into.
        Environment.SetEnvironmentVariable("EXPLORER_LOG", shown);
        try
        {
            desk.Node("Alps").IsExpanded = true;
            Run(desk, "library.reveal", "Walk");
            // Polled, because the process writes its log some time after the command returns.
            Assert.True(await Desk.Until(() => File.Exists(shown) && File.ReadAllText(shown).Contains("> Walk.gpx")));
            Assert.StartsWith($"explorer: {In(desk, "Alps")}", File.ReadAllText(shown));
        }
        finally
        {
            // Put back in finally so later tests see the original PATH even when an assert fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("EXPLORER_LOG", null);
        }
    }

    [AvaloniaFact]
    public async Task ARenamedFolderOrFamilyKeepsTheHistoryOfEveryTrackInIt()
    {
        using var desk = new Desk();
        desk.Track("Alps/Pass.gpx", Desk.Line(5));
        desk.Track("Ridge/Ridge.gpx", Desk.Line(5));
        desk.Track("Ridge/Ridge_b.gpx", Desk.Line(5));
        // The history store exists before start, so each track gets a version as it arrives.
        TrackHistory.OpenOrCreate(desk.Library).Dispose();
        await desk.Start();

        Assert.True(desk.Parts.Files.Rename(desk.Node("Alps"), "Alpen"));
        // Renaming a family's folder renames its spine with it: Ridge/Ridge.gpx becomes
        // Crest/Crest.gpx.
        Assert.True(desk.Parts.Files.Rename(desk.Node("Ridge"), "Crest"));

        // Each timeline runs back through the move to the version recorded as the track arrived.
        foreach (var track in new[] { "Alpen/Pass.gpx", "Crest/Crest.gpx", "Crest/Ridge_b.gpx" })
            Assert.Equal(2, desk.Parts.Editing.History!.Versions(In(desk, track)).Count);
    }
}
