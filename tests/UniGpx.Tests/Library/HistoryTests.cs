using System.Text;
using GpxTool.Providers.History;
using GpxTool.Providers.Library;

namespace GpxTool.Tests.Library;

/// <summary>The library's history on a temporary library: what is recorded, what is not, and what comes back.</summary>
public sealed class HistoryTests : TempFolder
{
    /// <summary>
    /// If Read returns null, GetString throws, so the test fails instead of comparing against empty
    /// text.
    /// </summary>
    private static string Text(byte[]? bytes) => Encoding.UTF8.GetString(bytes!);

    /// <summary>The folder's other states are job 3's questions.</summary>
    [Fact]
    public void StartingFreshKeepsTheRepositoryThatWasThereAside()
    {
        Write("Alps/b.GPX", "b");
        Directory.CreateDirectory(Path.Combine(Folder, ".git"));
        // A .git folder beside library files reads as Foreign.
        Assert.Equal(LibraryState.Foreign, LibraryMarker.Inspect(Folder).State);

        // kept is the path the repository that was already there was moved to, and it must still
        // exist after disposing.
        var (history, kept) = TrackHistory.StartFresh(Folder);
        history.Dispose();
        Assert.True(Directory.Exists(kept));
        Assert.Equal(new LibraryStatus(LibraryState.Ours, 1, 1, ""), LibraryMarker.Inspect(Folder));
    }

    [Fact]
    public void SavesRecordOnlyWhatChanged()
    {
        var here = Write("here.gpx", "one");
        // This path lies outside the library, so recording it must give null.
        var outside = Path.Combine(Path.GetTempPath(), "not-in-the-library.gpx");
        using var history = TrackHistory.OpenOrCreate(Folder);

        // The first pass records the file, and a second pass finds nothing new.
        Assert.Equal([here], history.RecordArrivals());
        Assert.Empty(history.RecordArrivals());
        // Content that is unchanged since arrival records nothing.
        Assert.Null(history.Record(here, "Saved", important: false));
        Assert.Null(history.Record(outside, "Saved", important: false));

        File.WriteAllText(here, "two");
        var saved = history.Record(here, "Moved 3 points", important: false)!;
        // A name given to an id that matches no version is refused with false.
        Assert.False(history.Name(new string('0', 40), "nothing"));

        var versions = history.Versions(here);
        // Versions come newest first: index 0 is the edit, index 1 the arrival.
        Assert.Equal((2, saved.Id), (versions.Count, versions[0].Id));
        Assert.Equal("one", Text(history.Read(here, versions[1].Id)));
    }

    [Fact]
    public void UnsavedEditsAreOfferedOnlyAfterARunThatDidNotEnd()
    {
        var path = Write("edit.gpx", "saved");
        // A run that records while editing, and crashes: it is never disposed.
        var first = TrackHistory.OpenOrCreate(Folder);
        first.RecordArrivals();
        // Unsaved bytes equal to the file on disk record nothing.
        Assert.Null(first.RecordUnsaved(path, Encoding.UTF8.GetBytes("saved"), "Nothing"));
        Assert.NotNull(first.RecordUnsaved(path, Encoding.UTF8.GetBytes("edited"), "Deleted 2 points"));
        Assert.Empty(first.Unsaved()); // its own work is not offered back to it

        // A second open of the same folder plays the next run, which finds the first run's work
        // left over.
        var crashed = TrackHistory.OpenOrCreate(Folder);
        var left = Assert.Single(crashed.Unsaved());
        Assert.Equal((path, "Deleted 2 points", true), (left.Path, left.Version.Description, left.Version.Unsaved));
        Assert.Equal("edited", Text(crashed.Read(path, left.Version.Id)));
        // The unsaved edit lives only in the history and never reaches the file.
        Assert.Equal("saved", File.ReadAllText(path));

        // Set aside, they stay in the file's timeline and are not offered again.
        Assert.NotNull(crashed.SetAside(path));
        // Nothing is left to set aside the second time, so null comes back.
        Assert.Null(crashed.SetAside(path));
        Assert.Empty(crashed.Unsaved());
        Assert.Contains(crashed.Versions(path), v => v.Unsaved && v.Id == left.Version.Id);

        // A run that ends sets its own unsaved work aside.
        crashed.RecordUnsaved(path, Encoding.UTF8.GetBytes("again"), "Trimmed");
        // Disposing is the normal end of a run; it sets the unsaved work aside.
        crashed.Dispose();
        using var next = TrackHistory.OpenOrCreate(Folder);
        Assert.Empty(next.Unsaved());
    }

    [Fact]
    public void ATimelineFollowsItsFileThroughRenames()
    {
        var first = Write("Alps/first.gpx", "v1");
        using var history = TrackHistory.OpenOrCreate(Folder);
        history.RecordArrivals();
        File.WriteAllText(first, "v2");
        history.Record(first, "Edited", important: false);

        var moved = Path.Combine(Folder, "Pyrenees", "second.gpx");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        File.Move(first, moved);
        Assert.NotNull(history.RecordRename(first, moved));
        // A rename from a path with no timeline records nothing.
        Assert.Null(history.RecordRename(Path.Combine(Folder, "never.gpx"), moved));

        // A new file under the old name starts a timeline of its own.
        Write("Alps/first.gpx", "other");
        history.RecordArrivals();
        Assert.Single(history.Versions(first));

        var versions = history.Versions(moved);
        // Newest first: the move, the edit, then the arrival, which still reads v1.
        Assert.Equal([true, false, false], versions.Select(v => v.Moved));
        Assert.Equal("v1", Text(history.Read(moved, versions[2].Id)));
    }
}
