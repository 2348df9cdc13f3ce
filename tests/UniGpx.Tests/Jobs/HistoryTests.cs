using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using GpxTool.Core;
using GpxTool.Providers.History;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 13: the History tab's versions, named and exported; edits recorded while editing, and offered back after a run that never ended.</summary>
public class HistoryTests
{
    /// <summary>The tab's rows once at least <paramref name="count"/> of them have been read off the history.</summary>
    private static async Task<IReadOnlyList<VersionRow>> Versions(Desk desk, int count)
    {
        // Versions are read off the history asynchronously, so the rows are waited for.
        await Desk.Until(() => desk.Shell.Versions.Count >= count);
        return desk.Shell.Versions;
    }

    [AvaloniaFact]
    public async Task VersionsAreNamedAndExportedAndEditsLeftUnsavedComeBack()
    {
        using var desk = new Desk();
        var walk = desk.Track("Walk.gpx", Desk.Line(20));
        Directory.CreateDirectory(Path.Combine(desk.Library, "Trips"));
        // A history made before the start means Walk.gpx is recorded as it arrives.
        TrackHistory.OpenOrCreate(desk.Library).Dispose();
        await desk.Start(walk);
        var open = desk.Shell.Open.Single();
        var window = desk.Window;
        window.WorkspaceView.Workspace.SelectedItem = open;
        window.RightTabs.SelectedIndex = 1;

        var arrived = (await Versions(desk, 1)).Single();
        Assert.Equal("Arrived: Walk.gpx", arrived.Description);
        window.History.SelectedItem = arrived;
        window.NameVersion.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.VersionEditor.Text = "Set out";
        // Enter commits the name, and a named version gets the ★ mark.
        window.VersionEditor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal(("Set out", "★"), (arrived.Description, arrived.Mark));
        window.ExportVersion.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The export lands in the library as "Walk (…).gpx", with the same content as the file.
        Assert.Equal(File.ReadAllText(walk), File.ReadAllText(Directory.GetFiles(desk.Library, "Walk (*).gpx").Single()));

        // An edit is recorded once the pause after it is over, and shows as not written yet.
        window.PauseBeforeRecording = TimeSpan.FromMilliseconds(10);
        open.Selection = Selection.At(3);
        desk.Parts.Selection.MovedOnMap();
        desk.Parts.Commands.Points.Delete();
        desk.Answer("Answer.LayItOut");
        var rows = await Versions(desk, 3);
        Assert.Contains(rows, r => (r.Description, r.Note) == ("Deleted point 3", "(unsaved)"));

        // A folder picked has no history: the file's rows go.
        window.LibraryView.Library.SelectedItem = desk.Shell.Tree.Single(n => n.Name == "Trips");
        Desk.Settle();
        Assert.Empty(desk.Shell.Versions);

        // That run never ends: the next start offers the edit back.
        await desk.Start();
        Assert.StartsWith("The last run ended with unsaved edits to Walk.gpx", desk.Parts.Questions.Text);
        desk.Answer("Answer.PutThemBack");
        // 20 points less the one deleted: 19 trkpt elements after the edit is put back.
        Assert.Equal(19, File.ReadAllText(walk).Split("<trkpt").Length - 1);
        window.Close();
    }
}
