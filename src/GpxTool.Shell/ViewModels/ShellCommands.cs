using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Every command the window offers, made once from the parts that do the work and laid out per
/// surface: the map's corners and menu, the solo bar, and the menus of the library, the
/// workspace, the waypoint files and the devices. Each row carries its refusal, read again by the
/// <c>Refresh</c> calls as a menu opens and as the map redraws, so a greyed row says why. What
/// only a view can do - edit a name in place, scroll the tree - goes out as an <c>...Asked</c> event.
/// </summary>
/// <remarks>A part itself, for the same reading of the selection the other parts refuse with.</remarks>
public sealed class ShellCommands : CommandPart
{
    private readonly LibraryFiles _files;
    private readonly Func<IReadOnlyList<LibraryNode>> _devicePicked;
    private readonly DeviceSend _send;
    private readonly WorkspaceCommands _clearing;
    /// <summary>What each row is read again from: its refusal, and where they follow the pick, its words and whether it shows.</summary>
    private readonly Dictionary<CommandItem, (Func<string?>? Refusal, Func<string>? Words, Func<bool>? Shown)> _checks = [];
    /// <summary>How many tracks the library's pick would open, as its menu last counted them.</summary>
    private int _toOpen;

    public ShellCommands(ShellViewModel shell, LibraryViewModel library, EditingSession editing,
        WorkspaceViewModel workspace, Action<string> log, LibraryFiles files,
        Func<IReadOnlyList<LibraryNode>> libraryPicked, AskChannel ask, WaypointsViewModel waypoints,
        Ground ground, Func<IReadOnlyList<LibraryNode>> devicePicked, Action<Action> onUi, Action<Uri> openUri)
        : base(new CommandKit(shell, library, editing, workspace, waypoints, log, ask, libraryPicked, ground))
    {
        // Forwarded through a lambda, so handlers added to TrackWritten after construction still
        // hear it.
        Kit.Written = track => TrackWritten?.Invoke(track);
        _files = files;
        _devicePicked = devicePicked;
        // Elevation is made first and Solo next, because the parts after them are handed one or
        // both.
        Elevation = new ElevationCommands(Kit);
        Solo = new SoloCommands(Kit, Elevation);
        // Also a lambda, so SelectionMoved is read each time it is raised, not captured now.
        Points = new SelectionCommands(Kit, Solo, () => SelectionMoved?.Invoke());
        Tracks = new TrackCommands(Kit, Solo, Elevation);
        Variants = new VariantCommands(Kit, Solo);
        _clearing = new WorkspaceCommands(Kit, Tracks);
        _send = new DeviceSend(shell, log, ask, onUi);
        DeviceImport = new DeviceImport(shell, log, ask, library.Rescan);

        //  One rename for both lists: the one with the accent is the one the gesture is for.
        var rename = Item("file.rename", "Command.Rename",
            () => (Shell.Accent == SelectionHome.Library ? RenameAsked : RenameTrackAsked)?.Invoke(),
            () => Shell.Accent == SelectionHome.Library ? OneFile(LibraryPicked()) : OneTrack());

        Corner =
        [
            Item("history.undo", "Command.Undo", Editing.Undo, () => Editing.CanUndo ? null : Strings["Refusal.NothingToUndo"], "\uE7A7"),
            Item("history.redo", "Command.Redo", Editing.Redo, () => Editing.CanRedo ? null : Strings["Refusal.NothingToRedo"], "\uE7A6"),
            Item("draw.snap", "Command.Snap", () => Shell.Magnet = !Shell.Magnet, glyph: "\uE71A"),
            Item("file.save", "Command.Save", () => Editing.Save([.. Shell.Open], [.. Shell.OpenWaypoints]),
                () => Editing.Dirty([.. Shell.Open], [.. Shell.OpenWaypoints]).Count == 0 ? Strings["Refusal.NothingToSave"] : null, "\uE74E"),
            Item("view.feedback", "Command.SendFeedback", () => openUri(Product.Feedback), glyph: "\uE939"),
        ];

        // Each refusal asks the same question as the guard inside the command, so the reason shown
        // greyed is the one the command would log.
        Map =
        [
            Item("selection.cut", "Command.Cut", Points.Cut, () => OnOneRun("Verb.Cutting").Refusal, "\uE8C6"),
            Item("selection.copy", "Command.Copy", Points.Copy, () => OnOneRun("Verb.Copying").Refusal, "\uE8C8"),
            Item("selection.paste", "Command.Paste", Points.Paste,
                () => Shell.Clipboard.Length == 0 ? Strings["Refusal.NothingCopied"] : OnOneRun("Verb.PastingInto").Refusal, "\uE77F"),
            Item("selection.delete", "Command.Delete", Points.Delete, DeleteRefusal, "\uE74D"),
            Item("selection.toStart", "Command.SelectToStart", () => Points.SelectTo(false), NothingSelected),
            Item("selection.toEnd", "Command.SelectToEnd", () => Points.SelectTo(true), NothingSelected),
            Item("selection.trim", "Command.TrimToSelection", Points.Trim, () => OnOneRun("Verb.TrimmingTo").Refusal, group: true),
            Item("selection.reverse", "Command.ReverseSelection", Points.ReverseSelection, () => OnOneRun("Verb.Reversing").Refusal),
            Item("selection.insert", "Command.InsertPoint", Points.InsertPoint, () => Points.OnSegment("Verb.InsertingInto").Why),
            Item("track.split", "Command.Split", Tracks.Split, () => Tracks.OnAnInnerPoint().refusal),
            Item("track.saveAsNew", "Command.SaveAsNewTrack", Tracks.SaveAsNewTrack, () => OnARange("Verb.SavingAsTrack").Refusal),
            Item("variant.add", "Command.AddVariantHere", Variants.AddVariant, () => Variants.OnAVariantStart().Item3,
                group: true, shown: WithVariants),
            Item("variant.takeOut", "Command.TakeOutAsVariant", Variants.TakeOutAsVariant, () => Variants.OnASpineRun().Item2,
                shown: WithVariants),
            Item("variant.attach", "Command.AttachEnd", Variants.StartAttach, () => Variants.OnAVariantEnd().Item3,
                shown: WithVariants),
            //  With no junction selected, the broken mark under the right press is what it detaches.
            Item("variant.detach", "Command.DetachJunction", Variants.DetachEnd,
                () => Variants.RepairsAtMark().Any(r => r.Id == "variant.detachEnd") ? null : Variants.OnAJunction().refusal,
                shown: WithVariants),
            RepairRow("variant.addLink", "Repair.LinkHere"),
            RepairRow("variant.restoreSpinePoint", "Repair.PutBackHere"),
            Item("track.newHere", "Command.NewTrackHere", () => Tracks.NewTrack(Shell.RightGround),
                () => Shell.Store is null ? Strings["Refusal.NoLibraryOpen"]
                    : Shell.RightGround is null ? Strings["Refusal.NewTrackOnGround"] : null, group: true),
            Item("waypoint.new", "Command.NewWaypoint", () =>
                {
                    // The run checks the place too; the refusal looks only at the file, so with no
                    // place pressed the row stays enabled and does nothing.
                    if (Shell.DefaultWaypointFile is { } file && Shell.RightPlace is { } place) NewWaypointAsked?.Invoke(file, place);
                },
                () => Shell.DefaultWaypointFile switch
                {
                    null => Strings["Refusal.NoWaypointFile"],
                    { Visible: false } => Strings["Refusal.WaypointFileHidden"],
                    { Locked: true } => Strings["Refusal.WaypointFileLocked"],
                    _ => null,
                },
                words: () => Shell.DefaultWaypointFile is { } file
                    ? Strings.Format("Command.NewWaypointIn", file.Name) : Strings["Command.NewWaypoint"]),
        ];

        SoloBar =
        [
            Item("solo.leave", "Command.LeaveSolo", Solo.LeaveSolo),
            //  Discarding walks back to where the visit began, so a visit with nothing after it has nothing to discard.
            Item("solo.discard", "Command.DiscardSolo", Solo.DiscardSolo,
                () => Solo.Visit is { } visit && Editing.Holds(visit) && Editing.UndoToken != visit
                    ? null : Strings["Refusal.NothingDoneInSolo"]),
        ];

        // rename is one CommandItem shared with the library's menu, so a full Refresh checks it
        // twice and the last check stands.
        Workspace =
        [
            rename,
            Item("track.duplicate", "Command.Duplicate", Tracks.DuplicateTracks,
                () => Shell.Picked.Count == 0 ? Strings["Refusal.NothingSelected"]
                    : Shell.Picked.Any(o => o.Unsaved) ? Strings["Refusal.DuplicateUnsaved"] : null),
            Item("track.join", "Command.Join", Tracks.JoinTracks, () => Shell.Picked.Count switch
                {
                    < 2 => Strings["Refusal.JoinNeedsTwo"],
                    > 2 => Strings["Refusal.JoinIsAPair"],
                    _ => Shell.Picked.Any(o => o.FamilySpine is not null) ? Strings["Refusal.JoinRefusesVariant"] : null,
                }),
            Item("track.reverse", "Command.Reverse", Tracks.ReverseTrack, NothingPicked,
                words: () => Strings[Shell.Picked.Count > 1 ? "Command.ReverseTracks" : "Command.Reverse"]),
            Item("track.separate", "Command.Separate", () => Tracks.Separate(true),
                () => Shell.Picked is [{ IsCompound: true }] ? null : Strings["Refusal.NotCompound"]),
            Item("variant.demote", "Command.Demote", Variants.Demote, () => Variants.OnATrackAndASpine(Shell.Picked).Refusal,
                group: true, shown: WithVariants,
                words: () => Variants.OnATrackAndASpine(Shell.Picked).Spine is { } spine
                    ? Strings.Format("Command.DemoteInto", spine.Name) : Strings["Command.Demote"]),
            Item("variant.leave", "Command.LeaveFamily", Variants.LeaveFamily, () =>
                    Shell.Solo is not null ? Strings["Refusal.NotInSolo"]
                    : NothingPicked() ?? (Shell.Picked.FirstOrDefault(o => o.FamilySpine is null) is { } plain
                        ? Strings.Format("Refusal.NotAVariant", plain.Name) : null),
                shown: WithVariants),
            Item("file.close", "Command.Close", Tracks.CloseTracks, NothingPicked, group: true,
                words: () => Strings[Shell.Picked.Any(o => o.IsVariant || o.IsSpine) ? "Command.CloseFamily" : "Command.Close"]),
            Item("file.closeAll", "Workspace.CloseAll", _clearing.CloseAll, () => _clearing.Refusal),
        ];

        Library =
        [
            Item("library.open", "Command.Open", () => WorkspaceModel.OpenAll(LibraryViewModel.PickedFiles(LibraryPicked())),
                () => _toOpen == 0 ? Strings["Refusal.NothingToOpen"] : null,
                words: () => _toOpen > 1 ? Strings.Format("Command.OpenTracks", _toOpen) : Strings["Command.Open"]),
            rename,
            Item("library.duplicate", "Command.Duplicate", () => _files.Duplicate(LibraryPicked()),
                () => LibraryPicked().Any(n => !n.IsFolder) ? null : Strings["Refusal.NoFileHere"]),
            Item("library.newFolder", "Command.NewFolder", () => NewFolderAsked?.Invoke(), NoLibrary),
            Item("library.reveal", "Command.Reveal", () => _files.Reveal(LibraryPicked()), () => OneFile(LibraryPicked())),
            Item("library.cut", "Command.Cut", () => _files.Cut(LibraryPicked()), () =>
                    LibraryPicked() is { Count: > 0 } picked
                        ? picked.Any(_files.IsVariantRow) ? Strings["Refusal.VariantMovesWithFamily"] : null
                        : Strings["Refusal.NoFileHere"],
                group: true),
            Item("library.paste", "Command.Paste", () => _files.Paste(LibraryPicked()),
                () => _files.Clipboard.Count == 0 ? Strings["Refusal.NothingCut"] : NoLibrary()),
            Item("library.delete", "Command.Delete", () => _files.Delete(LibraryPicked()), () =>
                    LibraryPicked() is { Count: > 0 } picked
                        ? _files.OpenAmong(picked) is null ? null : Strings["Refusal.OpenInWorkspace"]
                        : Strings["Refusal.NoFileHere"]),
            Item("library.separate", "Command.Separate", () => Tracks.Separate(false),
                () => LibraryPicked() is [{ File.IsCompound: true }] ? null : Strings["Refusal.NotCompound"]),
            Item("library.locate", "Library.LocateTrack", () =>
                {
                    // Located is read again here, so the track found may differ from the one the
                    // refusal saw.
                    if (Located() is { } track) LocateAsked?.Invoke(track.Path);
                },
                () => Located() is not { } track ? Strings["Refusal.NoTrackToLocate"]
                    : Shell.Store?.Files.Any(f => Paths.Same(f.Path, track.Path)) == true ? null : Strings["Refusal.TrackNotInLibrary"],
                group: true),
            Item("library.collapseAll", "Library.CollapseAll", () => CollapseAllAsked?.Invoke(),
                () => Shell.Tree.Count == 0 ? Strings["Library.NoLibraryToCollapse"] : null),
        ];

        WaypointFiles =
        [
            Item("waypoint.close", "Command.Close", () =>
                {
                    if (Shell.PickedWaypointFile is { } file) Waypoints.Close(file);
                },
                () => Shell.PickedWaypointFile switch
                {
                    null => Strings["Refusal.NoWaypointFile"],
                    { Unsaved: true } => Strings["Refusal.WaypointFileUnsaved"],
                    _ => null,
                }),
        ];

        Devices =
        [
            Item("device.import", "Command.ImportToLibrary", () => DeviceImport.Import(_devicePicked()),
                () => DeviceImport.Refusal(_devicePicked())),
        ];
    }

    public SoloCommands Solo { get; }
    public SelectionCommands Points { get; }
    public TrackCommands Tracks { get; }
    public VariantCommands Variants { get; }
    public ElevationCommands Elevation { get; }
    public DeviceImport DeviceImport { get; }

    /// <summary>The buttons in the map's corners: undo, redo, the magnet, save, feedback.</summary>
    public IReadOnlyList<CommandItem> Corner { get; }
    /// <summary>The map's menu, over its selection and the spot pressed.</summary>
    public IReadOnlyList<CommandItem> Map { get; }
    /// <summary>The bar over the map while a track is in solo.</summary>
    public IReadOnlyList<CommandItem> SoloBar { get; }
    /// <summary>The track list's menu, over the picked rows.</summary>
    public IReadOnlyList<CommandItem> Workspace { get; }
    /// <summary>The library tree's menu, over its picked rows.</summary>
    public IReadOnlyList<CommandItem> Library { get; }
    public IReadOnlyList<CommandItem> WaypointFiles { get; }
    /// <summary>The device tree's menu.</summary>
    public IReadOnlyList<CommandItem> Devices { get; }
    /// <summary>One "send to" row per plugged device, following the library's menu.</summary>
    public IReadOnlyList<CommandItem> SendRows { get; private set; } = [];

    /// <summary>The map's selection was moved by a command.</summary>
    public event Action? SelectionMoved;
    /// <summary>The picked library row is to be renamed in place.</summary>
    public event Action? RenameAsked;
    /// <summary>The picked track's row is to be renamed in place.</summary>
    public event Action? RenameTrackAsked;
    /// <summary>A command wrote a track and opened it.</summary>
    public event Action<OpenTrack>? TrackWritten;
    /// <summary>A waypoint is to be named at the place pressed, into the file.</summary>
    public event Action<OpenWaypoints, (double Lat, double Lon)>? NewWaypointAsked;
    /// <summary>A folder is to be made under the pick and named in place.</summary>
    public event Action? NewFolderAsked;
    public event Action? CollapseAllAsked;
    /// <summary>The tree is to show the row of this path.</summary>
    public event Action<string>? LocateAsked;

    /// <summary>Every row, as the screen stands now: the corners and the bars stay on it.</summary>
    public void Refresh()
    {
        // Recounted before the check, because the open row's refusal and words both read _toOpen.
        _toOpen = LibraryViewModel.PickedFiles(LibraryPicked()).Count;
        Check([.. Corner, .. SoloBar, .. Map, .. Workspace, .. Library, .. SendRows, .. WaypointFiles, .. Devices]);
    }

    public void RefreshMap() => Check(Map);
    public void RefreshWorkspace() => Check(Workspace);
    public void RefreshWaypointFiles() => Check(WaypointFiles);
    public void RefreshDevices() => Check(Devices);

    /// <param name="files">How many tracks the pick would open.</param>
    public void RefreshLibrary(int files)
    {
        // The caller's count is taken as it stands, with no recount of the pick.
        _toOpen = files;
        Check([.. Library, .. SendRows]);
    }

    /// <summary>A row per device now plugged in.</summary>
    public void RefreshSendRows()
    {
        // The old rows are taken out of _checks first, or every refresh would leave its rows
        // behind.
        foreach (var row in SendRows) _checks.Remove(row);
        // Only devices with a Device get a row; the first row alone starts a group.
        SendRows = [.. Shell.Devices.Where(r => r.Device is not null).Select((row, i) =>
            Item("device.send", "Command.SendToDevice", () => _send.Send(LibraryPicked(), row.Device!),
                () => _send.Refusal(LibraryPicked()), group: i == 0,
                words: () => Strings.Format("Command.SendToDevice", row.Device!.Name)))];
        Check(SendRows);
    }

    private CommandItem Item(string id, string header, Action run, Func<string?>? refusal = null, string? glyph = null,
        bool group = false, Func<string>? words = null, Func<bool>? shown = null)
    {
        // The header is set once from the strings here; a row with words has it rewritten on every
        // check.
        var item = new CommandItem { Id = id, Header = Strings[header], Run = run, Glyph = glyph, StartsGroup = group };
        // Every row has to be made through Item: Check looks each one up in _checks and throws on
        // a row not registered here.
        _checks[item] = (refusal, words, shown);
        return item;
    }

    /// <summary>A repair of the broken junction under the right press, shown only where there is one.</summary>
    private CommandItem RepairRow(string id, string header) => Item(id, header, () => Variants.RunRepair(id),
        () => Variants.RepairsAtMark().Any(r => r.Id == id) ? null : Strings["Refusal.NoBrokenMarkHere"],
        shown: () => WithVariants() && Shell.RightBroken is not null);

    private void Check(IEnumerable<CommandItem> items)
    {
        foreach (var item in items)
        {
            var (refusal, words, shown) = _checks[item];
            // A null refusal enables the row; a row made with no refusal is always enabled.
            item.Refusal = refusal?.Invoke();
            // Header and Shown change only for rows that were given words or shown; the rest keep
            // what they had.
            if (words is not null) item.Header = words();
            if (shown is not null) item.Shown = shown();
        }
    }

    private bool WithVariants() => Shell.Settings.Variants;

    private string? NoLibrary() => Shell.Store is null ? Strings["Refusal.NoLibraryOpen"] : null;

    private string? NothingSelected() => Selected.Count == 0 ? Strings["Refusal.NothingSelected"] : null;

    private string? NothingPicked() => Shell.Picked.Count == 0 ? Strings["Refusal.NothingSelected"] : null;

    /// <summary>
    /// Nothing picked is refused first, so picking two or more gives the one-at-a-time reason.
    /// </summary>
    private string? OneTrack() => NothingPicked() ?? (Shell.Picked.Count > 1 ? Strings["Refusal.OneAtATime"] : null);

    private string? OneFile(IReadOnlyList<LibraryNode> picked) => picked.Count switch
    {
        0 => Strings["Refusal.NoFileHere"],
        1 => null,
        _ => Strings["Refusal.OneAtATime"],
    };

    /// <summary>Why Delete has nothing to take: solo removes its own way, a waypoint's file may be locked.</summary>
    private string? DeleteRefusal()
    {
        // Checked in the same order as Delete's own guards: solo, then a selected waypoint, then
        // the tracks.
        if (Shell.Solo is not null) return Strings["Refusal.NotInSolo"];
        if (Shell.SelectedWaypoint is { } waypoint) return waypoint.File.Locked ? Strings["Refusal.WaypointFileLocked"] : null;
        if (Actionable.Count > 0) return null;
        // With no unlocked track open the reason is the locks; otherwise nothing is selected on
        // one.
        return Strings[Shell.Open.Any(o => !o.Locked) ? "Refusal.NothingOnUnlockedTrack" : "Refusal.EveryTrackLocked"];
    }

    /// <summary>The open track to find in the tree: the one in solo, or the one the selection is about.</summary>
    private OpenTrack? Located() => Shell.Solo ?? (Shell.Concerns is [var one] ? one : null);
}
