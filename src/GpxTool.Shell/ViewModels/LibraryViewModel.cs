using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using GpxTool.Providers.History;
using GpxTool.Providers.Library;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The library's half of <see cref="ShellViewModel"/>: the pane, the
/// tree underneath it, choosing a folder, and the history that starts there.
/// </summary>
/// <remarks>
/// The manager takes the shell, the session, the asker, a way to log, a way
/// to pick a folder and a way to redraw - not the window.
/// </remarks>
public sealed class LibraryViewModel
{
    private readonly ShellViewModel _shell;
    private readonly EditingSession _editing;
    private readonly Action<string> _log;
    private readonly AskChannel _ask;
    private readonly Func<Task<string?>> _pickFolder;
    private readonly Action _redraw;

    public LibraryViewModel(ShellViewModel shell, EditingSession editing,
        Action<string> log, AskChannel ask, Func<Task<string?>> pickFolder, Action redraw)
    {
        _shell = shell;
        _editing = editing;
        _log = log;
        _ask = ask;
        _pickFolder = pickFolder;
        _redraw = redraw;
        // Searches the same collection BuildTree refills, which is why BuildTree reapplies the
        // search.
        Search = new LibrarySearch(shell.Tree);
    }

    /// <summary>The strings in use.</summary>
    private GpxTool.Providers.Strings.IStrings Strings => _shell.Strings;

    /// <summary>The search over the library this session has.</summary>
    public LibrarySearch Search { get; }

    public async Task ChooseFolder()
    {
        var chosen = await _pickFolder();
        if (chosen is null) return;
        // Written before switching, so the choice sticks even if the switch is cancelled or
        // declined.
        Remember(chosen);
        await SwitchLibrary(chosen);
    }

    /// <summary>Gives <paramref name="path"/> to the settings that outlive this session, as the known next library - always, even if the switch it leads to never happens.</summary>
    private void Remember(string path)
    {
        // The in-memory settings change first, so the session uses the new root even if writing
        // the file fails.
        _shell.Settings = _shell.Settings with { LibraryRoot = path };
        try
        {
            (AppSettings.Load(_shell.Options.SettingsPath) with { LibraryRoot = path })
                .Save(_shell.Options.SettingsPath);
            _log($"library folder set to {path}, and written to settings.");
        }
        catch (InvalidOperationException error)
        {
            _log($"! library folder set to {path}, but not written to settings: {error.Message}");
        }
    }

    /// <summary>
    /// Puts this session's history back where the library says it is: adopts
    /// what is there, or, asking first, starts one.
    /// </summary>
    public void SetUpHistory()
    {
        if (_shell.LibraryFolder is { Length: > 0 } root)
            AskAboutHistory(root, _shell.LibraryState);
    }

    /// <summary>
    /// Switches to <paramref name="root"/>, asking first when open files have
    /// unsaved changes: a voluntary switch is never silent about what it would
    /// drop.
    /// </summary>
    public async Task SwitchLibrary(string root)
    {
        // A file behind several open tracks or waypoints is counted once. Example: two tracks of
        // one dirty file plus one dirty waypoint file make 2.
        var dirty = _shell.Open.Select(o => o.File)
            .Concat(_shell.OpenWaypoints.Select(w => w.File))
            .Distinct().Count(f => f.Dirty);
        if (dirty > 0)
        {
            _ask(dirty == 1
                    ? Strings.Format("Question.UnsavedOne", root)
                    : Strings.Format("Question.UnsavedMany", dirty, root),
                (Strings["Answer.SaveThenOpen"],
                    () =>
                    {
                        _editing.Save([.. _shell.Open], [.. _shell.OpenWaypoints]);
                        // This check is what says it did not write.
                        var failed = _editing.Dirty([.. _shell.Open], [.. _shell.OpenWaypoints]);
                        if (failed.Count > 0)
                            _log("not every file could be written - library unchanged; save again, or discard.");
                        else
                            LoadSwitching(root);
                    }),
                (Strings["Answer.DiscardAndOpen"],
                    () =>
                    {
                        _editing.SetAside([.. _shell.Open.Select(o => o.File),
                            .. _shell.OpenWaypoints.Select(w => w.File)]);
                        LoadSwitching(root);
                    }),
                (Strings["Answer.StayHere"], () => _log("library unchanged.")));
            return;
        }
        await LoadSwitching(root);
    }

    /// <summary>Which reading is running, so it can be cancelled.</summary>
    private TaskCompletionSource? _cancel;

    /// <summary>Stops a reading that is taking too long, and opens nothing.</summary>
    public void CancelLoading() => _cancel?.TrySetResult();

    /// <summary>Closes what belongs to the old folder, then switches to <paramref name="root"/>, reading it off the UI thread.</summary>
    private async Task LoadSwitching(string root)
    {
        _ask(null);
        // What was open belongs to the old folder, and was just asked about.
        _shell.Open.Clear();
        _shell.SelectedWaypoint = null;
        _shell.PickedWaypointFile = null;
        _shell.DefaultWaypointFile = null;
        _shell.OpenWaypoints.Clear();
        _editing.Reset();
        _shell.Solo = null;
        _shell.Inspector = "";
        _shell.Versions = [];
        _shell.VersionsMessage = "";
        _redraw(); // The line laid down on the last open file is gone too - right now, not when the new folder is ready.
        _log($"library: reading {root}…");
        await OpenLibraryAsync(root);
    }

    public async Task OpenLibraryAsync(string root)
    {
        _ask(null);
        _shell.LibraryLoading = Strings.Format("Status.Reading", root);
        _shell.Status = _shell.LibraryLoading;
        _shell.Tree.Clear();
        // Each reading gets a fresh source that CancelLoading completes.
        var cancel = _cancel = new TaskCompletionSource();
        try
        {
            var watch = _shell.Options.WatchLibrary;
            // The watch setting is read on the UI thread before the reading moves to the pool.
            var reading = Task.Run(() => Read(root, watch));
            // Cancelling does not stop the reading. The reading runs on, and Cancelled disposes
            // whatever it returns.
            await Task.WhenAny(reading, cancel.Task);
            // If both have finished, cancellation wins and the result is thrown away.
            if (cancel.Task.IsCompleted)
            {
                Cancelled(root, reading);
                return;
            }
            var read = await reading;
            Install(root, read);
            // A reading that failed leaves the tree of the library still in use.
            if (read is { Store: null, Status.State: not (LibraryState.MissingFolder or LibraryState.CannotRead) })
                BuildTree();
        }
        finally { _shell.LibraryLoading = null; _cancel = null; }
    }

    /// <summary>The reading was cancelled: the tree has to end the way it started, and whatever the reading does finish has to be thrown away.</summary>
    private void Cancelled(string root, Task<LibraryRead> reading)
    {
        // Disposing the store stops its watching - nothing was done with the result.
        reading.ContinueWith(
            t =>
            {
                t.Result.Store?.Dispose();
                t.Result.History?.Dispose();
            },
            TaskContinuationOptions.OnlyOnRanToCompletion);

        // Back to the last folder that worked, if there is one.
        _log($"library: reading {root} cancelled.");
        if (_shell.Store is { } current)
        {
            // The settings were pointed at the cancelled folder before reading, so they are
            // pointed back at the one still open.
            if (!Paths.Same(_shell.Settings.LibraryRoot ?? "", current.Root))
                Remember(current.Root);
            BuildTree();
            _shell.Status = Strings.Format("Status.Files", current.Files.Count);
        }
        else
        {
            // With no earlier library to fall back to, the session is left with none.
            _shell.LibraryFolder = "";
            _shell.Status = Strings["Status.NoLibrary"];
        }
    }

    public void OpenLibrary(string root)
    {
        _ask(null);
        // Reads on the calling thread, with no cancellation.
        Install(root, Read(root, _shell.Options.WatchLibrary));
    }

    /// <summary>What reading one folder yields, off the UI thread.</summary>
    private sealed record LibraryRead(
        LibraryStatus Status, LibraryStore? Store, TrackHistory? History, Exception? Failed);

    private static LibraryRead Read(string root, bool watch)
    {
        var status = LibraryMarker.Inspect(root);
        // A folder that is missing or unreadable yields no store and no error. The person is asked
        // about it instead.
        if (status.State is LibraryState.MissingFolder or LibraryState.CannotRead)
            return new(status, null, null, null);
        LibraryStore? store = null;
        try
        {
            store = new LibraryStore(root, watch);
            // What can be decided without more than this reading is decided here;
            // anything alien - missing, foreign, a newer format - waits for the
            // person. It is not a silent failure.
            var history = status.State is LibraryState.Ours
                ? TrackHistory.OpenOrCreate(root) : null;
            return new(status, store, history, null);
        }
        catch (Exception error)
        {
            // If the history fails, the new store is disposed so it stops watching.
            store?.Dispose();
            return new(status, null, null, error);
        }
    }

    private void Install(string root, LibraryRead read)
    {
        var (status, storeOrNull, history, failed) = read;
        // Installing a null store here closes the library in use and takes on the unavailable
        // folder.
        if (status.State is LibraryState.MissingFolder or LibraryState.CannotRead)
        {
            Use(root, null, status, null);
            AskAboutTheFolder(root, status);
            return;
        }
        // A reading that failed keeps the current store, and the status still shows that store's
        // count.
        if (storeOrNull is not { } store)
        {
            _log($"! library {root}: {failed?.Message}");
            _shell.Status = _shell.Store is { } current ? Strings.Format("Status.Files", current.Files.Count) : Strings["Status.NoLibrary"];
            return;
        }
        Use(root, store, status, history);
        var ui = Dispatcher.UIThread;
        // Posting to the UI thread lets the store raise Changed from any thread.
        store.Changed += () => ui.Post(BuildTree);
        BuildTree();
        _log($"library: {root} ({store.Files.Count} files)");
        _shell.Status = Strings.Format("Status.Files", store.Files.Count);
        if (history is not null)
        {
            _log($"history: this library's own, format {status.Format}.");
            RecordArrivals();
        }
        else
            _log($"history: {Describe(status)} Nothing records until that is settled - " +
                "the library menu can set it up, and the first edit will ask.");
    }

    /// <summary>Takes over the store, the folder's state and its history.</summary>
    private void Use(string root, LibraryStore? store, LibraryStatus status, TrackHistory? history)
    {
        // A store installed again is not disposed out from under itself.
        if (!ReferenceEquals(_shell.Store, store))
            _shell.Store?.Dispose();
        _shell.Store = store;
        _shell.LibraryState = status;
        _shell.LibraryFolder = root;
        UseHistory(history);
    }

    /// <summary>Puts the history in use, and shows whether anything records.</summary>
    private void UseHistory(TrackHistory? history)
    {
        _editing.History = history;
        _shell.CanSetUpHistory = history is null;
        // Says that nothing records - otherwise the bar is blank.
        _shell.StatusRight = history is null ? Strings["Status.NoHistory"] : "";
    }

    private string Describe(LibraryStatus status) => status.State switch
    {
        LibraryState.Foreign => "this folder holds a git repository UniGpx did not make.",
        LibraryState.Unmarked => "this folder is not a UniGpx library yet.",
        LibraryState.Lost => "this library's history is gone - copied without its hidden files?",
        LibraryState.NewerFormat => $"this library was made by a later version (format {status.Format}).",
        _ => "unavailable.",
    };

    /// <summary>Runs <paramref name="change"/>, first asking what to make of this folder's history when the session has none.</summary>
    public void EnsureHistory(Action change)
    {
        // With a history in place, or no library folder, the change runs immediately.
        if (_editing.History is not null || _shell.LibraryFolder is not { Length: > 0 } root)
        {
            change();
            return;
        }
        AskAboutHistory(root, _shell.LibraryState, change);
    }

    /// <summary>Asks what to make of the history already here - or starts one, for a folder with nothing - and reports the answer.</summary>
    public void AskAboutHistory(string root, LibraryStatus status, Action? andThen = null)
    {
        // Every answer runs andThen afterwards, so the change happens whether or not a history
        // results. States not listed return without running it.
        switch (status.State)
        {
            case LibraryState.Ours:
                andThen?.Invoke(); // Nothing to ask about.
                return;
            case LibraryState.Foreign:
                _ask(Strings.Format("Question.ForeignRepository", root),
                    (Strings["Answer.AdoptIt"],
                        () => { Adopt(root); andThen?.Invoke(); }),
                    (Strings["Answer.StartFresh"],
                        () => { StartFresh(root); andThen?.Invoke(); }),
                    (Strings["Answer.NotNow"],
                        () => { NoHistory("the repository here is not ours to write to"); andThen?.Invoke(); }));
                return;
            case LibraryState.Unmarked:
                _ask(Strings.Format("Question.KeepHistory", root) +
                        (status.Tracks > 0
                            ? Strings.Format("Question.KeepHistoryExisting", status.Tracks)
                            : ""),
                    (Strings["Answer.KeepVersions"],
                        () => { StartFresh(root); andThen?.Invoke(); }),
                    (Strings["Answer.NotNow"],
                        () => { NoHistory("no history has been started here"); andThen?.Invoke(); }));
                return;
            case LibraryState.Lost:
                // Restarting is throwing away what those files were the last
                // version of - a person answers this one, it is never brushed
                // past.
                _ask(Strings["Question.HistoryLost"],
                    (Strings["Answer.StartNewHistory"],
                        () => { StartFresh(root); andThen?.Invoke(); }),
                    (Strings["Answer.NotNow"],
                        () => { NoHistory("this library's history is missing"); andThen?.Invoke(); }));
                return;
            case LibraryState.NewerFormat:
                // Whatever is written would be written over by a version that
                // knows what it means.
                _ask(Strings.Format("Question.NewerFormat", status.Format, LibraryMarker.Format),
                    (Strings["Answer.LeaveItAlone"],
                        () => { NoHistory("this library needs a newer version"); andThen?.Invoke(); }));
                return;
            default:
                return;
        }
    }

    /// <summary>A folder that is not there, or not this machine's to read.</summary>
    private void AskAboutTheFolder(string root, LibraryStatus status)
    {
        // `no library` looks the same, and means something else: the choice
        // here is between trying again and another folder.
        _shell.Tree.Clear();
        var question = status.State == LibraryState.MissingFolder
            ? Strings.Format("Question.LibraryMissing", root)
            : Strings.Format("Question.LibraryUnreadable", root, status.Detail);
        _ask(question,
            (Strings["Answer.LookAgain"], () => OpenLibrary(root)),
            (Strings["Answer.ChooseAnother"], () => _ = ChooseFolder()));
        _log($"! {question}");
        _shell.Status = Strings["Status.LibraryUnavailable"];
    }

    private void Adopt(string root)
    {
        UseHistory(TrackHistory.Adopt(root));
        _log($"history: adopted the repository in {root}. Every version already " +
            "in it is kept, and UniGpx is now its writer.");
        RecordArrivals();
    }

    private void StartFresh(string root)
    {
        var (history, kept) = TrackHistory.StartFresh(root);
        UseHistory(history);
        // A null kept means there was no earlier repository to move aside.
        _log(kept is null
            ? $"history: started, in {root}."
            : $"history: started. The repository that was here is kept, at {kept}.");
        RecordArrivals();
    }

    private void RecordArrivals()
    {
        if (_editing.History is not { } history) return;
        try
        {
            var recorded = history.RecordArrivals();
            if (recorded.Count > 0)
                _log($"history: recorded {recorded.Count} " +
                    $"{(recorded.Count == 1 ? "file" : "files")} as they arrived.");
        }
        catch (Exception error)
        {
            // A failure records nothing, and the session works -
            // saying so is what makes missing history knowable afterwards.
            _log($"! recording what is already here: {error.Message}");
        }
    }

    /// <summary>Files stay editable; the session simply records nothing.</summary>
    private void NoHistory(string why)
    {
        UseHistory(null);
        _log($"history: none - {why}. Nothing will be recorded, and undo dies with the session.");
    }

    public void Rescan()
    {
        _shell.Store?.Rescan();
        BuildTree();
    }

    /// <summary>Rebuilds the tree from the store, keeping whichever folders were open.</summary>
    public void BuildTree()
    {
        // Expanded folders are remembered by path, case-insensitively, before the tree is cleared,
        // because the nodes are replaced.
        var expanded = Flat(_shell.Tree)
            .Where(n => n.IsExpanded && n.Path is not null)
            .Select(n => n.Path!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _shell.Tree.Clear();
        if (_shell.Store is null) return;
        foreach (var node in Nodes(_shell.Store))
            _shell.Tree.Add(node);
        foreach (var node in Flat(_shell.Tree))
            node.IsExpanded = node.Path is not null && expanded.Contains(node.Path);
        Search.Apply(); // A search going on is reapplied to what came back.
    }

    /// <summary>
    /// The tree a library's files make up, empty folders kept as well.
    /// `device` marks every node as belonging to a plugged device when it is
    /// built.
    /// </summary>
    public static List<LibraryNode> Nodes(LibraryStore store, PluggedDevice? device = null)
    {
        var top = new List<LibraryNode>();
        var folders = new Dictionary<string, LibraryNode>(StringComparer.OrdinalIgnoreCase);

        // Creates each parent before its child and reuses nodes already made. A folder that has a
        // spine is shown as the spine's row, under the spine's name.
        LibraryNode Ensure(string relative)
        {
            if (folders.TryGetValue(relative, out var existing)) return existing;
            var spine = store.SpineOf(relative);
            var node = spine is null
                ? new LibraryNode(Path.GetFileName(relative), Path.Combine(store.Root, relative), null) { Device = device }
                : new LibraryNode(spine.Name, spine.Path, spine) { Device = device };
            folders[relative] = node;
            var parent = Path.GetDirectoryName(relative) ?? "";
            if (parent.Length == 0) top.Add(node);
            else Ensure(parent).Children.Add(node);
            return node;
        }

        // Folders go in first, so empty folders appear too.
        foreach (var folder in store.Folders) Ensure(folder);
        // Files are sorted by relative path, case-insensitively, so siblings come in name order.
        foreach (var file in store.Files.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            if (file.Folder.Length == 0)
                top.Add(new LibraryNode(file.Name, file.Path, file) { Device = device });
            else
            {
                // A file coinciding with a folder of the same name shows once:
                // the folder node stands for them both.
                var folder = Ensure(file.Folder);
                if (folder.File?.Path != file.Path)
                    folder.Children.Add(new LibraryNode(file.Name, file.Path, file) { Device = device });
            }
        }
        return top;
    }

    /// <summary>Every node under the tree, its own included.</summary>
    private static IEnumerable<LibraryNode> Flat(IEnumerable<LibraryNode> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flat(n.Children)));

    /// <summary>
    /// What a selection means by its files: a checked route counts whole, a
    /// checked folder every route directly inside it. Each file comes
    /// once even when both were checked.
    /// </summary>
    public static List<string> PickedFiles(IEnumerable<LibraryNode> picked) =>
        picked.SelectMany(n => n.IsFolder
                ? n.Children.Where(c => c.File?.Kind == LibraryFileKind.Track)
                : (n.File?.Kind == LibraryFileKind.Track ? [n] : []))
            .Select(n => n.Path!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
