using GpxTool.Providers.Library;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

/// <summary>The same objects behind the questions and the slots, wired as legacy's
/// <c>CreateHost</c>/<c>CreateDeviceHost</c>/<c>CreateRouter</c> wire their dialogs — and
/// the only thing this side of the seam does that those don't: hand the seam the thread
/// it was rebuilt for. That registration is an observable fact the host transfers to a
/// thread of its own, so it cannot run anywhere else.</summary>
public sealed class ShellComposition : IDisposable
{
    public ShellComposition(ShellViewModel shell, ShellChannels channels)
    {
        Action<string> log = channels.Log;
        Questions = new Questions(log);
        Crashes = new CrashOffer(shell, Questions, log, channels.OnUi,
                                         channels.OpenFile, Product.Downloads,
                                         Product.CrashEndpoint);
        // One question channel over Questions.Ask, handed to the editing session, the library, the
        // files and the commands alike.
        var ask = new AskChannel(Questions.Ask);

        // Basemaps takes Ground, so Ground is built first; Ground is also the one member Dispose
        // releases.
        Ground = new Ground(shell, log);
        Basemaps = new Basemaps(shell, Ground, log);
        Editing = new EditingSession(shell.Strings, log, ask, () =>
            {
                // The fourth notification: one idiom, declared at construction, so
                // deleting a track, merging, and the delete's undo all do the same things.
                var selected = shell.SelectedWaypoint;
                // A selected waypoint is dropped when its file is no longer open, or when the edit
                // left its index past the file's end: in a file of 3 waypoints, deleting one
                // leaves index 2 with nothing under it.
                if (selected is not null
                    && (!shell.OpenWaypoints.Contains(selected.File) || selected.Index >= selected.File.Count))
                {
                    shell.SelectedWaypoint = null;
                }
                // Workspace is assigned only further down, so until then this callback can find it
                // null; the null-conditional makes that a no-op rather than a throw.
                Workspace?.RefreshFamilies();
                channels.AfterEdit();
            },
            () => [.. shell.Open],
            shell.Mapper,
            // The family of a file is a library question — asked of the store, so
            // "what did we make from this file" can read "has any analysis happened
            // from this file" without knowing where the store keeps its name for it.
            path => shell.Store?.FamilyOf(path).Select(f => f.Path) ?? Array.Empty<string>());
        ReadOut = new ReadOutViewModel(shell, Editing, log, channels.HistoryShowing);
        Workspace = new WorkspaceViewModel(shell, log, channels.ZoomTo, channels.Redraw);
        Waypoints = new WaypointsViewModel(shell, Editing, log, channels.Redraw);
        Profile = new ProfileViewModel(shell, channels.CentreOn);
        Library = new LibraryViewModel(shell, Editing, log, ask, channels.PickFolder,
            channels.Redraw);
        // Versions and Files both take Library.Rescan, so they can only be built once Library
        // exists.
        Versions = new VersionsViewModel(Library.Rescan, Editing, log);
        Files = new LibraryFiles(shell, log, ask, Library.Rescan, () => Editing.History);
        Commands = new ShellCommands(shell, Library, Editing, Workspace, log, Files,
            channels.LibraryPicked, ask, Waypoints, Ground,
            channels.DevicePicked, channels.OnUi, channels.OpenUri);
        // Routing takes the solo and elevation parts of the commands, so it comes after Commands.
        Routing = new RoutingSession(shell, Editing, Commands.Solo, Commands.Elevation, log);
        Selection = new SelectionViewModel(shell, ReadOut, channels.Redraw);

        // These handlers are attached only after every object they name exists.
        Workspace.Opened += Commands.Variants.SuggestVariants;
        Workspace.Opened += Waypoints.OpenWithCompound;
        Editing.Moving += Questions.Withdraw;
        Editing.Separated += Commands.Tracks.Separated;
        Routing.Changed += channels.Redraw;
        Commands.SelectionMoved += Selection.MovedOnMap;

        // Closing every open file includes everything independent and discards it,
        // which leaves the selection with nothing to act on — its last read-out
        // cleared, not left naming what was just thrown away.
        shell.PropertyChanged += (_, e) =>
        {
            // Only clearing the waypoint re-shows the selection; choosing another waypoint does
            // nothing here.
            if (e.PropertyName != nameof(ShellViewModel.SelectedWaypoint)) return;
            if (shell.SelectedWaypoint is null)
            {
                Selection.Show();
            }
        };
        // The same for a track closed while the selection concerns it, picked in its row or not.
        shell.Open.CollectionChanged += (_, _) =>
        {
            // Nothing to do while every concerned track is still open; without this return each
            // addition to Open would replace Concerns and show the selection again.
            if (shell.Concerns.All(shell.Open.Contains)) return;
            // Keeps the surviving tracks in their order and drops only the closed ones.
            shell.Concerns = [.. shell.Concerns.Where(shell.Open.Contains)];
            Selection.Show();
        };
    }

    public Questions Questions { get; }
    public CrashOffer Crashes { get; }
    public Ground Ground { get; }
    public Basemaps Basemaps { get; }

    /// <summary>Restore the one host-global the seam has left: which thread request and
    /// success notifications run on. Same bookend the legacy app has; the seam publishes
    /// its state once per thread, so leaving it set would carry this shell's thread on
    /// into the next one's window.</summary>
    public void Dispose() => Ground.Dispose();
    public EditingSession Editing { get; }
    public ReadOutViewModel ReadOut { get; }
    public WorkspaceViewModel Workspace { get; }
    public WaypointsViewModel Waypoints { get; }
    public ProfileViewModel Profile { get; }
    public LibraryViewModel Library { get; }
    public VersionsViewModel Versions { get; }
    public LibraryFiles Files { get; }
    public ShellCommands Commands { get; }
    public RoutingSession Routing { get; }
    public SelectionViewModel Selection { get; }
}
