/*
 * Exercises the history set-up questions in a headless window, one library state per block: an
 * unmarked folder, a repository made outside the program, a marker whose repository is gone, an
 * edit pending across a refused folder change, and a marker of a later format. Each block starts a
 * fresh Desk and raises the question from the menu or through EnsureHistory. It then answers by
 * caption key and checks the marker state, the recorded versions and what was written to disk.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using GpxTool.Core;
using GpxTool.Providers.Library;
using GpxTool.Shell.ViewModels;
using LibGit2Sharp;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 3: setting up the history - what each state of the folder asks, and what is recorded once it is answered.</summary>
public class HistorySetUpTests
{
    /// <summary>
    /// Raises the menu item's Click directly, so the question opens without pointer input.
    /// </summary>
    private static void SetUpFromTheMenu(Desk desk) =>
        desk.Window.LibraryView.MenuSetUpHistory.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public async Task AnUnmarkedFolderAsksToKeepVersionsAndRecordsTheTracksAlreadyThere()
    {
        using var desk = new Desk();
        var walk = desk.Track("Walk.gpx", Desk.Line(5));
        desk.Track("Alps/Pass.gpx", Desk.Line(5));
        await desk.Start();
        Assert.Null(desk.Parts.Editing.History);
        Assert.Equal(desk.Shell.Strings["Status.NoHistory"], desk.Shell.StatusRight);

        SetUpFromTheMenu(desk);
        // The question is two formatted strings joined; the second counts the 2 tracks already
        // present, Walk.gpx and Alps/Pass.gpx.
        Assert.Equal(desk.Shell.Strings.Format("Question.KeepHistory", desk.Library) +
            desk.Shell.Strings.Format("Question.KeepHistoryExisting", 2), desk.Parts.Questions.Text);
        desk.Answer("Answer.KeepVersions");

        Assert.Equal(LibraryState.Ours, LibraryMarker.Inspect(desk.Library).State);
        // Each existing track ends up with exactly one version.
        Assert.Single(desk.Parts.Editing.History!.Versions(walk));
        Assert.Contains(desk.Log, line => line.Contains("history: recorded 2 files"));
        Assert.False(desk.Shell.CanSetUpHistory);
        Assert.Equal("", desk.Shell.StatusRight);
    }

    [AvaloniaFact]
    public async Task AForeignALostAndANewerHistoryAreEachAskedAboutInTheirOwnTerms()
    {
        // Someone else's repository: adopted, its commit kept, what it lacked recorded on top.
        using (var desk = new Desk())
        {
            var old = desk.Track("Old.gpx", Desk.Line(5));
            var arrived = desk.Track("Arrived.gpx", Desk.Line(5));
            // A plain repository with no .unigpx marker is the case the set-up asks about as
            // foreign.
            Repository.Init(desk.Library);
            using (var git = new Repository(desk.Library))
            {
                Commands.Stage(git, "Old.gpx");
                var someone = new Signature("someone", "someone@example.org", DateTimeOffset.Now);
                // Only Old.gpx is committed, so Arrived.gpx is what the adopted history lacks.
                git.Commit("their own", someone, someone);
            }
            await desk.Start();
            SetUpFromTheMenu(desk);
            Assert.Equal(desk.Shell.Strings.Format("Question.ForeignRepository", desk.Library), desk.Parts.Questions.Text);
            desk.Answer("Answer.AdoptIt");
            Assert.Equal(LibraryState.Ours, LibraryMarker.Inspect(desk.Library).State);
            // Old.gpx keeps the foreign commit as its only version instead of gaining a new one.
            Assert.Equal("their own", Assert.Single(desk.Parts.Editing.History!.Versions(old)).Description);
            Assert.Single(desk.Parts.Editing.History!.Versions(arrived));
        }

        // Marked, but its repository is gone: the first change asks, and runs once it is answered.
        using (var desk = new Desk())
        {
            desk.Track("Walk.gpx", Desk.Line(5));
            // A marker with no repository beside it is the lost-history state.
            File.WriteAllText(Path.Combine(desk.Library, ".unigpx"), "format=1\n");
            await desk.Start();
            var ran = false;
            // EnsureHistory holds the callback until the question is answered, so ran stays false
            // until then.
            desk.Parts.Library.EnsureHistory(() => ran = true);
            Assert.False(ran);
            Assert.Equal(desk.Shell.Strings["Question.HistoryLost"], desk.Parts.Questions.Text);
            desk.Answer("Answer.StartNewHistory");
            Assert.True(ran);
            Assert.Equal(LibraryState.Ours, LibraryMarker.Inspect(desk.Library).State);
        }

        // Another folder chosen and stayed away from for an unsaved edit: the next change asks about the library still open.
        using (var desk = new Desk())
        {
            var walk = desk.Track("Walk.gpx", Desk.Line(5));
            await desk.Start(walk);
            desk.Shell.Open[0].Selection = Selection.At(3);
            desk.Parts.Commands.Points.Delete();
            desk.Answer("Answer.NotNow");
            desk.Answer("Answer.LayItOut");
            var other = Directory.CreateDirectory(Path.Combine(desk.Folder, "other")).FullName;
            // Replaces the private folder picker with a delegate that returns the other folder, so
            // ChooseFolder needs no dialog.
            typeof(LibraryViewModel).GetField("_pickFolder", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(desk.Parts.Library, () => Task.FromResult<string?>(other));
            await desk.Parts.Library.ChooseFolder();
            desk.Answer("Answer.StayHere");
            desk.Parts.Library.EnsureHistory(() => { });
            // StartsWith, because the existing-files clause may follow; the folder named is still
            // the open library, not the one picked.
            Assert.StartsWith(desk.Shell.Strings.Format("Question.KeepHistory", desk.Library), desk.Parts.Questions.Text);
        }

        // Made by a later version: left alone is the only answer, and nothing is written.
        using (var desk = new Desk())
        {
            File.WriteAllText(Path.Combine(desk.Library, ".unigpx"), "format=2\n");
            await desk.Start();
            SetUpFromTheMenu(desk);
            // This is the only answer offered.
            Assert.Equal([desk.Shell.Strings["Answer.LeaveItAlone"]], desk.Parts.Questions.Answers.Select(a => a.Caption));
            desk.Answer("Answer.LeaveItAlone");
            Assert.Null(desk.Parts.Editing.History);
            // Neither a repository nor a changed marker appears, so the later-format library stays
            // exactly as written.
            Assert.False(Directory.Exists(Path.Combine(desk.Library, ".git")));
            Assert.Equal("format=2\n", File.ReadAllText(Path.Combine(desk.Library, ".unigpx")));
        }
    }
}
