using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GpxTool.Providers.Map;
using GpxTool.Providers.Library;
using GpxTool.Providers.History;
using GpxTool.Settings;
using GpxTool.Shell.Controls;
using GpxTool.Shell.Behaviours;
using GpxTool.Shell.ViewModels;
using GpxTool.Shell.Views;
using Welviro.Crash;
using Welviro.Updates;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GpxTool.Shell;

/// <summary>The window: XAML lays the panels out; this file connects them to the model.</summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Defaults until Start loads the saved state; Remember replaces it again on closing.
    /// </summary>
    private ShellState _state = new();
    private EditingSession _editing;
    private LibraryViewModel _library;
    private ReadOutViewModel _readOut;
    private WorkspaceViewModel _workspace;
    private WaypointsViewModel _waypoints;
    private VersionsViewModel _versions;
    /// <summary>How long an edit waits before it is recorded, so a run of them is one entry.</summary>
    public TimeSpan PauseBeforeRecording { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>Waits out the edit that just stopped, then records it. Restarted by every edit.</summary>
    private readonly Avalonia.Threading.DispatcherTimer _pause;

    /// <summary>
    /// Runs on the pause timer's tick. Stopped first so one pause records once; a held drag or open
    /// question restarts the wait instead.
    /// </summary>
    public void PauseReached()
    {
        _pause.Stop();
        //  While the map holds a drag or a question is being asked, writing would record a
        //  half-finished edit as if the author had stopped.
        if (MapView.Held || _parts.Questions.Asking) { _pause.Start(); return; }
        // ToArray takes the open tracks and waypoint files as they are at this moment.
        _editing.RecordWhileEditing(_shell.Open.ToArray(), _shell.OpenWaypoints.ToArray());
    }
    private ProfileViewModel _profile;
    /// <summary>Polls for devices every few seconds.</summary>
    private Timer _deviceLook;
    private readonly StartupClock _clock;
    /// <summary>The library opens over the journey's unsaved work, so the prompt waits for both.</summary>
    private Task _libraryOpened = Task.CompletedTask;
    private SettingsView _settingsView;
    private SettingsWatcher _settingsWatcher;
    //  Set before anything the window owns is released, so a callback still queued names a window
    //  that closed on purpose instead of one that faulted.
    private bool _closed;
    private readonly MenuItem _mapHead = CommandMenu.Head();
    private MenuItem _libraryHead;
    private readonly MenuItem _workspaceHead = CommandMenu.Head();
    private readonly MenuItem _waypointHead = CommandMenu.Head();
    private readonly MenuItem _deviceHead = CommandMenu.Head();
    private ShellCommands _commands;
    private SelectionViewModel _selection;
    private ShellComposition _parts;
    private UpdatesViewModel _updates;
    private RoutingSession _routing;
    private LibraryFiles _files;

    private ListBox Workspace => WorkspaceView.Workspace;
    private TreeView Library => LibraryView.Library;
    private TreeView WaypointFiles => WorkspaceView.WaypointFiles;
    private TreeView DeviceTree => LibraryView.DeviceTree;

    /// <summary>
    /// Work is queued onto the given dispatcher, never run inline by the caller.
    /// </summary>
    private static Action<Action> CapturedPost(Avalonia.Threading.Dispatcher ui) => work => ui.Post(work);
    private Mapsui.UI.Avalonia.MapControl Map => MapView.Map;

    /// <summary>
    /// Constructor chain: default options, then strings for the options' culture, then the view
    /// model with its Skia renderer.
    /// </summary>
    public MainWindow() : this(new ShellOptions()) { }
    public MainWindow(ShellOptions options) : this(options, new Providers.Strings.ResourceStrings(options.Culture)) { }

    public MainWindow(ShellOptions options, Providers.Strings.IStrings strings)
        : this(new ShellViewModel(strings, options, new SkiaTrackRenderer()))
    {
    }

    private MainWindow(ShellViewModel shell)
    {
        _shell = shell;
        _clock = new StartupClock();
        DataContext = shell;
        InitializeComponent();
        _clock.Lap("window");
        //  The edition is behind the bundle, so the title cannot live in XAML. Left unset on a
        //  build without a version (the designer).
        if (Product.Version is { } shown) Title = $"{Title} {shown}";
        ConsoleView.Keep(new ConsoleRecord(shell.Strings, ConsoleView.Copy, shell.Options.ConsoleLog), shell);

        var parts = new ShellComposition(_shell, new ShellChannels
        {
            Log = Log,
            Redraw = MapView.Draw,
            AfterEdit = AfterEdit,
            ZoomTo = MapView.ZoomTo,
            CentreOn = MapView.CentreOn,
            PickFolder = LibraryView.PickFolder,
            LibraryPicked = () => Library.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>(),
            DevicePicked = () => DeviceTree.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>(),
            //  A picked version already shows in the history's detail, so opening the tab is what
            //  puts its reading into the readout - the same "looking at it" that shows a waypoint.
            HistoryShowing = () => RightTabs.SelectedIndex == 1,
            OnUi = CapturedPost(Avalonia.Threading.Dispatcher.UIThread),
            OpenFile = path => Launcher.LaunchFileInfoAsync(new FileInfo(path)),
            OpenUri = uri => Launcher.LaunchUriAsync(uri),
        });
        // The composition's parts are copied into fields so the rest of the window reads them
        // directly.
        _editing = parts.Editing;
        _readOut = parts.ReadOut;
        _workspace = parts.Workspace;
        _waypoints = parts.Waypoints;
        _versions = parts.Versions;
        _profile = parts.Profile;
        _library = parts.Library;
        _files = parts.Files;
        _commands = parts.Commands;
        _routing = parts.Routing;
        _selection = parts.Selection;
        _parts = parts;
        // The updater is given the window's own state as callbacks: whether settings are showing,
        // whether it has closed, and Close itself.
        _updates = new UpdatesViewModel(_shell.Strings, parts.Questions, Product.Updates, Log, Status,
            CapturedPost(Avalonia.Threading.Dispatcher.UIThread), () => SettingsHost.IsVisible, () => _closed,
            Close, uri => Launcher.LaunchUriAsync(uri));
        MapView.QuestionBar.Bind(parts.Questions);
        _editing.Moving += MapView.CancelDrag;
        // Created disabled; the first Changed starts it.
        _pause = new Avalonia.Threading.DispatcherTimer { IsEnabled = false };
        _pause.Tick += (_, _) => PauseReached();
        // Every edit restarts the wait with the current PauseBeforeRecording, so recording happens
        // one pause after the last edit: with 30 s, edits at 0 s and 20 s are recorded together at
        // 50 s.
        _editing.Changed += () => { _pause.Stop(); _pause.Interval = PauseBeforeRecording; _pause.Start(); };
        Workspace.ItemsSource = _shell.Open;
        Library.ItemsSource = _shell.Tree;

        //  Showing the history reads whatever version is picked; the tab is where it is looked at.
        RightTabs.SelectionChanged += (_, e) =>
        {
            //  Tabs bubble their change, and the inspector's lower tabs are among them: reading
            //  the history each time it ticked emptied the inspector through every selection.
            if (e.Source != RightTabs || RightTabs.SelectedIndex != 1) return;
            // Only when a history path is being shown; otherwise selecting the tab reads nothing.
            if (_readOut.ShowingHistoryOf is { } path) _readOut.ShowHistory(path);
        };

        MapView.Attach(_shell, Log, _selection.OnMap);
        LibraryView.Follow(_selection);
        WorkspaceView.Follow(_selection);
        _selection.Shown += () =>
        {
            //  Re-read whenever the selection changes, since an edit changes its answer.
            RepairInspector.Show(_commands.Variants.Repairs());
            ToolsPanel.Refresh();
        };
        WaypointInspector.Bind(_shell, _waypoints);
        RepairInspector.Bind(_shell);
        ProfileView.Bind(_profile, _selection.MovedOnMap);
        LibraryView.Attach(_library);

        // Devices are polled only when the options name drives; otherwise _deviceLook stays null.
        if (_shell.Options.Drives is { } drives)
        {
            var devices = new DevicesViewModel(_shell, drives, Log);
            // The timer fires at once and then every 3 s; its result is applied on the UI thread
            // and dropped once Closing has set _closed.
            var ui = Avalonia.Threading.Dispatcher.UIThread;
            //  Its own thread, always the back of the queue: it re-runs a poll that can fault, and
            //  its writes belong to the window's thread.
            _deviceLook = new Timer(_ => { if (devices.Look() is { } apply) ui.Post(() => { if (!_closed) apply(); }); },
                null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
        }

        MapView.Route(_routing);
        ToolsPanel.Bind(_shell, _commands);
        //  One gesture for both lists: F2 renames the library file when the tree holds the
        //  keyboard focus and the Tracks tab's track otherwise - two controls cannot both hear
        //  the one key, and a command row per list would put two Rename buttons on screen.
        _commands.RenameAsked += () => LibraryView.RenamePicked(_files);
        _commands.RenameTrackAsked += () =>
        {
            // Only with exactly one track picked; none or several leaves the rename unopened.
            if (_shell.Picked is { Count: 1 } picked) RenameRow(picked[0], picked[0].Name);
        };
        //  A track just written opens its name for editing, picked in the list.
        _commands.TrackWritten += track =>
        {
            // The selection is reset so the new track is the only one picked.
            Workspace.SelectedItems?.Clear();
            Workspace.SelectedItems?.Add(track);
            RenameRow(track, track.Name);
        };
        //  Declared in the view-model module rather than the GPX provider: the file is not written
        //  when the dialog opens, so the provider's own writer could not be asked to keep it.
        _shell.PickNewTrackPath = PickNewTrackPath;
        // Null asks NewTrack to start without a given place.
        WorkspaceView.NewTrackAsked += () => _commands.Tracks.NewTrack(null);
        //  The waypoint file is laid out before the new point is named and added.
        _commands.NewWaypointAsked += (file, place) =>
            _editing.LaidOutThen(file.File, () =>
                MapView.NameNewWaypoint(place.Lat, place.Lon, _waypoints.DefaultName(file), typed =>
                {
                    //  Backing out of the name backs out of the note; the map showed nothing to undo.
                    if (_waypoints.Add(file, place.Lat, place.Lon, typed) is { } added) _selection.Waypoint(added, SelectionHome.Map);
                }));
        // The folder is made from the tree's current selection, an empty list when nothing is
        // picked, and its name opened for editing.
        _commands.NewFolderAsked += () => LibraryView.EditNewFolder(_files, _files.NewFolder(Library.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>()));
        //  The accent follows the focus: the tree, the Tracks list and the map each mark
        //  themselves as the place the keyboard acts on.
        Library.GotFocus += (_, _) => _shell.Accent = SelectionHome.Library;
        Workspace.GotFocus += (_, _) => _shell.Accent = SelectionHome.Workspace;
        Map.GotFocus += (_, _) => _shell.Accent = SelectionHome.Map;
        //  A press on the profile belongs to the map's scope.
        ProfileView.AddHandler(InputElement.PointerPressedEvent, (_, _) => _shell.Accent = SelectionHome.Map, RoutingStrategies.Tunnel);
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.Accent)) ShowAccent();
            //  The cut line on the map, the cursor on the profile and the open button on the
            //  readout follow the window, not a view that survives a resize or a tab switch.
            if (e.PropertyName is nameof(ShellViewModel.Solo) or nameof(ShellViewModel.Caret) or nameof(ShellViewModel.Previewing)) MapView.Draw();
            //  Loading locks the shelves: library changes now queue behind the scan.
            if (e.PropertyName == nameof(ShellViewModel.LibraryLoading))
                Columns.IsEnabled = _shell.LibraryLoading is null;
        };
        // Painted once now, since the handler above only reacts to later changes.
        ShowAccent();
        //  Cancel is not a command: no file changes, no selection moves, no tree needs rebuilding.
        LibraryLoadingCancel.Content = _shell.Strings["Answer.Cancel"];
        LibraryLoadingCancel.Click += (_, _) => _library.CancelLoading();
        // Wire ends by calling Start, so settings and the saved state load after every handler is
        // attached.
        WireCommands();
        Wire();
    }

    private void Wire()
    {
        DeviceTree.SelectionChanged += (_, _) =>
        {
            var picked = DeviceTree.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>();
            // An empty device selection, such as the one the library handler's clear causes, does
            // nothing, so the two handlers do not clear each other in turn.
            if (picked.Count == 0) return;
            //  Only one scope: a library item selected before is displaced, so a menu or key over
            //  the tree acts on what the eye is on. The library tree's handler does the reverse.
            Library.SelectedItems?.Clear();
            _selection.OnDevice(picked);
        };
        Library.SelectionChanged += (_, _) =>
        {
            var picked = Library.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>();
            _selection.InLibrary(picked);
            // Only a real pick clears the devices, for the same reason the device handler returns
            // on empty.
            if (picked.Count > 0) DeviceTree.SelectedItems?.Clear();
        };
        //  Handled events too: a family's row unfolds on a double tap, and opens its family as well.
        Library.AddHandler(Gestures.DoubleTappedEvent, (_, _) => OpenFromLibrary(Library.SelectedItem as LibraryNode), handledEventsToo: true);
        Workspace.SelectionChanged += (_, _) => _selection.InWorkspace(Workspace.SelectedItems?.OfType<OpenTrack>().ToList() ?? new List<OpenTrack>());
        WaypointFiles.SelectionChanged += (_, _) =>
        {
            _shell.PickedWaypointFile = WaypointFiles.SelectedItem as OpenWaypoints;
            // A file row only sets PickedWaypointFile; only a waypoint row moves the selection.
            if (WaypointFiles.SelectedItem is WaypointRow row) _selection.Waypoint(row, SelectionHome.Workspace);
        };
        MapView.WaypointPicked += row => _selection.Waypoint(row, SelectionHome.Map);
        //  The buttons above the tree run the same commands as its menu entries.
        _commands.CollapseAllAsked += LibraryView.CollapseAll;
        // Single throws when the id is absent or repeated, so a renamed command id fails at
        // startup.
        LibraryView.CollapseAllButton.Command = _commands.Library.Single(c => c.Id == "library.collapseAll").Command;
        //  Locate scrolls the tree to its target row.
        _commands.LocateAsked += LibraryView.Reveal;
        LibraryView.LocateButton.Command = _commands.Library.Single(c => c.Id == "library.locate").Command;
        WorkspaceView.ClearButton.Command = _commands.Workspace.Single(c => c.Id == "file.closeAll").Command;
        WorkspaceView.ZoomAsked += MapView.ZoomTo;
        WorkspaceView.WaypointZoomAsked += MapView.ZoomTo;
        WorkspaceView.WaypointCloseAsked += file =>
        {
            //  The list's selection follows the same ownership rule as the tracks above it: ✕
            //  acts on the note that owns this row, never on whatever the keyboard had picked.
            _shell.PickedWaypointFile = file;
            // Refreshed after PickedWaypointFile is set, so CanExecute judges the row's own file.
            _commands.RefreshWaypointFiles();
            var close = _commands.WaypointFiles.Single(c => c.Id == "waypoint.close").Command;
            // A close the command refuses does nothing.
            if (close.CanExecute(null)) close.Execute(null);
        };
        //  A row's close button closes the tracks it names, not the list's selection.
        WorkspaceView.CloseAsked += tracks => { _shell.Picked = tracks.ToArray(); _commands.Tracks.CloseTracks(); };

        RowDrag.Attach(this, Workspace,
            _commands.Variants.DropOnto,
            pressed => _workspace.OpenAll(LibraryViewModel.PickedFiles(RowDrag.Carried(Library, pressed))),
            _commands.Variants.ImportAsVariant, Library,
            (pressed, onto) => _files.Move(RowDrag.Carried(Library, pressed), onto),
            DeviceTree, (pressed, onto) => _commands.DeviceImport.Into(RowDrag.Carried(DeviceTree, pressed), onto));
        //  A double tap on a track shows it solo, framed if it is off screen.
        Workspace.DoubleTapped += (_, e) =>
        {
            //  A tap on one of the row's buttons is the button's own.
            if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) != null) return;
            if (Workspace.SelectedItem is OpenTrack track)
                _commands.Solo.EnterSolo(track, null, () => MapView.FrameIfOffScreen(track));
        };
        Workspace.KeyDown += (_, e) =>
        {
            //  Delete is the open file's close here, so inside the rename box (where it is a text
            //  key of its own) it must fall through.
            if (e.Source is TextBox) return;
            // Ctrl+A is not marked handled and carries on to the window's handler.
            if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control)) Workspace.SelectAll();
            // Ctrl+Delete is left to other handlers.
            if (e.Key == Key.Delete && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                _commands.Tracks.CloseTracks();
                e.Handled = true;
            }
        };
        //  The editing keys belong to the window, so they work whichever panel has the focus.
        KeyDown += (_, e) =>
        {
            // While the library loads, none of the window's editing keys act.
            if (_shell.LibraryLoading != null) return;
            switch (e.Key)
            {
                // A Delete the track list already handled as close does not reach this handler, so
                // it never also deletes points.
                case Key.Delete when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _commands.Points.Delete();
                    e.Handled = true;
                    break;
                case Key.X when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _commands.Points.Cut(); e.Handled = true; break;
                case Key.C when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _commands.Points.Copy(); e.Handled = true; break;
                case Key.V when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _commands.Points.Paste(); e.Handled = true; break;
                // Undo and redo run through the corner commands by id, with Run's Single throwing
                // on an unknown id.
                case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.Control): Run("history.undo"); e.Handled = true; break;
                case Key.Y when e.KeyModifiers.HasFlag(KeyModifiers.Control): Run("history.redo"); e.Handled = true; break;
                //  Save runs through its command, whose `When` decides whether a target can take it.
                case Key.S when e.KeyModifiers.HasFlag(KeyModifiers.Control): Run("file.save"); e.Handled = true; break;
                //  One rename for both lists: the row itself decides by the accent which list it is for.
                case Key.F2 when e.Source is not TextBox: _commands.Library.Single(c => c.Id == "file.rename").Run(); e.Handled = true; break;
                // Escape is taken only while a track is shown solo; otherwise it passes on.
                case Key.Escape when _shell.Solo != null: _commands.Solo.LeaveSolo(); e.Handled = true; break;
            }
        };
        MapView.SettingsButton.Click += (_, _) => OpenSettings();
        //  The gear floats over the map, so its tip names what it opens.
        ToolTip.SetTip(MapView.SettingsButton, _shell.Strings["Panel.Settings"]);
        // Once showing: lay out the remembered sizes, offer crash reports, then check for updates.
        Opened += (_, _) => { Restore(); _parts.Crashes.Offer(); _updates.Check(null); };
        Closing += (_, _) =>
        {
            //  Subscribers are told this is the end, so a late tick or a queued edit cannot write
            //  into the journey after it is released.
            _closed = true;
            // Order matters: stop every source of late work, record the pending edit, save the
            // state, then release history, renderer and parts.
            _settingsWatcher?.Dispose();
            _deviceLook?.Dispose();
            _pause.Stop();
            //  Flush any measured edit first, so a quit inside the pause cannot lose it.
            _editing.RecordWhileEditing(_shell.Open.ToArray(), _shell.OpenWaypoints.ToArray());
            Remember();
            // Cleared only after the final record above, so that record still has a history to
            // write to.
            _editing.History = null;
            _shell.Renderer.Dispose();
            _parts.Dispose();
        };
        _clock.Lap("panels");
        Start();
    }

    private async Task<string> PickNewTrackPath()
    {
        // The picker starts in the library root when there is one, with no suggested location
        // otherwise.
        var folder = _shell.Store?.Root is { } root ? await StorageProvider.TryGetFolderFromPathAsync(root) : null;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = _shell.Strings["Picker.NewTrack"],
            SuggestedStartLocation = folder,
            SuggestedFileName = _shell.Strings["Command.NewTrackName"],
            DefaultExtension = "gpx",
            FileTypeChoices = new[] { new FilePickerFileType(_shell.Strings["Picker.GpxFiles"]) { Patterns = new[] { "*.gpx" } } },
        });
        // Null when the picker is cancelled or the chosen file has no local path.
        return file?.TryGetLocalPath();
    }

    private void Restore()
    {
        //  The window is showing: the remembered sizes go onto the columns and rows.
        _clock.Lap("showing the window");
        // Zero means nothing remembered, so the XAML size stays.
        if (_state.LeftColumn > 0) Arrangement.LeftColumn(Columns).Width = new GridLength(_state.LeftColumn);
        if (_state.RightColumn > 0) Arrangement.RightColumn(Columns).Width = new GridLength(_state.RightColumn);
        if (_state.WorkspaceHeight > 0) Arrangement.WorkspaceRow(LeftRows).Height = new GridLength(_state.WorkspaceHeight);
        if (_state.ConsoleHeight > 0) Arrangement.ConsoleRow(CentreRows).Height = new GridLength(_state.ConsoleHeight);

        //  Painted now: the first map would not appear until the library's scan had finished.
        Ready = Reopen();
        // Background priority runs after the pending layout and render work, so this lap marks
        // roughly the first frame.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _clock.Lap("first frame");
            var report = _clock.Report();
            Log(report);
            Console.WriteLine(report);
        }, Avalonia.Threading.DispatcherPriority.Background);

        //  A file handed on the command line sets the view itself: the saved one would snap the
        //  map back to yesterday's view.
        if (_shell.Options.OpenOnStart is not null) return;
        // The map is moved only when all three values were remembered.
        if (_state is { MapX: { } x, MapY: { } y, MapResolution: { } r })
            Map.Map.Navigator.CenterOnAndZoomTo(new Mapsui.MPoint(x, y), r);
    }

    private async Task Reopen()
    {
        // Completed at once when no library root was set.
        await _libraryOpened;
        _clock.Lap("library");
        //  After the library: the unsaved work is offered once the library's files are known.
        _editing.OfferUnsaved(() =>
        {
            _clock.Lap("checking for unsaved work");
            // The command-line file opens with true, the remembered tracks with false.
            if (_shell.Options.OpenOnStart is { } opened) _workspace.OpenFile(opened, true);
            // OpenFile can return more than the file asked for; only matches of the remembered
            // path get its visibility and lock.
            foreach (var track in _state.Tracks)
                foreach (var open in _workspace.OpenFile(track.Path, false).Where(o => Paths.Same(o.Path, track.Path)))
                { open.Visible = track.Visible; open.Locked = track.Locked; }
            _waypoints.Restore(_state.WaypointFiles, _state.DefaultWaypointFile);
            _clock.Lap("reopening the workspace");
        });
    }

    private void Remember()
    {
        var map = Map.Map.Navigator.Viewport;
        // The with-expression keeps every field of the state not set here.
        _state = _state with
        {
            Maximized = WindowState == WindowState.Maximized,
            Width = Width,
            Height = Height,
            LeftColumn = Arrangement.LeftColumn(Columns).Width.Value,
            RightColumn = Arrangement.RightColumn(Columns).Width.Value,
            WorkspaceHeight = Arrangement.WorkspaceRow(LeftRows).Height.Value,
            ConsoleHeight = Arrangement.ConsoleRow(CentreRows).Height.Value,
            MapX = map.CenterX,
            MapY = map.CenterY,
            MapResolution = map.Resolution,
            Tracks = _shell.Open.Select(o => new OpenTrackState(o.Path, o.Visible, o.Locked)).ToArray(),
            Layers = _parts.Basemaps.Layers.Stack.Select(l => new MapLayerState(l.Id, l.Visible, l.Opacity, false))
                .Concat(_parts.Basemaps.Layers.Removed.Select(id => new MapLayerState(id, false, 100, true))).ToArray(),
            WaypointFiles = _shell.OpenWaypoints.Select(w => new WaypointFileState(w.Path, w.Visible, w.Locked)).ToArray(),
            DefaultWaypointFile = _shell.DefaultWaypointFile?.Path,
        };
        _state.Save(_shell.Options.StatePath);
    }

    //  Avalonia resolves theme resources per `ThemeVariant` dictionary, so a setter on the base
    //  dictionary does nothing once a variant is selected. Both variants are written.
    private void PaintAccent(string hex)
    {
        // Straight blend per channel: 0 keeps `from`, 1 gives `to`; e.g. a red of 200 mixed 0.4
        // toward black gives 200 - 200 × 0.4 = 120.
        static Avalonia.Media.Color Mix(Avalonia.Media.Color from, Avalonia.Media.Color to, double by) => Avalonia.Media.Color.FromRgb(
            (byte)(from.R + (to.R - from.R) * by),
            (byte)(from.G + (to.G - from.G) * by),
            (byte)(from.B + (to.B - from.B) * by));

        // An unreadable value leaves the accent brushes as they were.
        if (!Avalonia.Media.Color.TryParse(hex, out var color)) return;
        // Weighted brightness from 0 to 1 on the raw channels: pure yellow gives 0.93 and black
        // text, pure blue gives 0.07 and white text.
        var luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255;
        var onAccent = luminance > 0.55 ? Avalonia.Media.Colors.Black : Avalonia.Media.Colors.White;
        foreach (var variant in new[] { Avalonia.Styling.ThemeVariant.Dark, Avalonia.Styling.ThemeVariant.Light })
        {
            ResourceDictionary themed;
            // An existing entry for the variant is cast to ResourceDictionary; anything else there
            // throws.
            if (Resources.ThemeDictionaries.TryGetValue(variant, out var provider))
                themed = (ResourceDictionary)provider;
            else
                Resources.ThemeDictionaries[variant] = themed = new ResourceDictionary();
            themed["ShellSelection"] = new Avalonia.Media.SolidColorBrush(color);
            themed["ShellOnAccent"] = new Avalonia.Media.SolidColorBrush(onAccent);
            themed["ShellOnAccentDim"] = new Avalonia.Media.SolidColorBrush(onAccent) { Opacity = .75 };
            // 34 of 255, about 13% of the accent.
            themed["ShellSelectionWash"] = new Avalonia.Media.SolidColorBrush(color) { Opacity = 34 / 255.0 };
            //  The idle tint: darker on the dark theme, paler on the light one.
            themed["ShellSelectionIdle"] = new Avalonia.Media.SolidColorBrush(
                variant == Avalonia.Styling.ThemeVariant.Dark
                    ? Mix(color, Avalonia.Media.Colors.Black, 0.4)
                    : Mix(color, Avalonia.Media.Colors.White, 0.5));
        }
    }

    private void Start()
    {
        //  Settings loading comes first: a malformed file falls back to defaults. Everything that
        //  reads `StatePath` - the sizes, the remembered journey - runs after it.
        try
        {
            // A throw here skips the rest of this block: router, saved state, window size and key
            // map then stay at their defaults.
            _shell.Settings = AppSettings.Load(_shell.Options.SettingsPath);
            _shell.Router = RoutingSession.RouterFor(_shell.Settings);
            _state = ShellState.Load(_shell.Options.StatePath);
            //  Before the window is shown: a remembered size replaces the maximised start.
            if (!_state.Maximized && _state is { Width: > 200, Height: > 200 })
            {
                // Only above 200 by 200 and not maximised; a remembered window smaller than that
                // keeps the start size.
                WindowState = WindowState.Normal;
                Width = _state.Width;
                Height = _state.Height;
            }
            Log($"settings: {_shell.Options.SettingsPath ?? AppSettings.DefaultPath}");
            _shell.Keys = Settings.KeyBindings.Load(_shell.Options.KeysPath);
            Log($"keyboard map: {_shell.Options.KeysPath ?? Settings.KeyBindings.DefaultPath} " +
                $"({Settings.KeyBindings.Commands.Count} commands, {_shell.Keys.Bound.Count()} bound)");
        }
        catch (Exception e)
        {
            //  A bad file is reported instead of stopping the window from opening.
            Log("! " + e.Message);
            Log("! running on defaults; fix the file - it is read again when it is saved.");
        }
        _clock.Lap("settings");

        // Runs even after a failed load, using whatever Settings holds.
        PaintAccent(_shell.Settings.Accent);
        //  The stack order and the removals survive a restart.
        _parts.Basemaps.Load(
            _state.Layers.Where(l => !l.Removed).Select(l => (l.Id, l.Visible, l.Opacity)).ToArray(),
            _state.Layers.Where(l => l.Removed).Select(l => l.Id).ToArray());
        // Layers are restored before the map is given them, so the first draw shows the saved
        // stack.
        MapView.Basemap(_parts.Basemaps);
        _clock.Lap("map layers");

        try
        {
            var ui = Avalonia.Threading.Dispatcher.UIThread;
            //  The path the settings are saved to.
            _settingsWatcher = new SettingsWatcher(_shell.Options.SettingsPath ?? AppSettings.DefaultPath,
                change => ui.Post(change), ApplySettings, Log);
        }
        catch (Exception e) when (e is ArgumentException or IOException) { Log("! settings are not watched, so a change needs a restart: " + e.Message); }

        // No root leaves _libraryOpened completed, so Reopen does not wait.
        if (string.IsNullOrWhiteSpace(_shell.Settings.LibraryRoot))
        {
            Log("no library folder set - choose one with the button above the tree.");
            Status(_shell.Strings["Status.NoLibrary"]);
        }
        else
        {
            // Not awaited here; Reopen awaits it before offering unsaved work.
            _libraryOpened = _library.OpenLibraryAsync(_shell.Settings.LibraryRoot);
        }
    }

    /// <summary>What the launch has settled by.</summary>
    public Task Ready { get; private set; } = Task.CompletedTask;

    //  Built once and kept across openings. The settings cover the map while they are up;
    //  `CloseSettings` is the one path back to the map - Accept and Cancel both go through it.
    private void OpenSettings()
    {
        // Built on first open only.
        if (_settingsView == null)
        {
            _settingsView = new SettingsView(new SettingsViewModel(_shell.Strings), _shell.Strings, _shell.Options.SettingsPath) { Name = "SettingsView" };
            //  Once, with the view: subscribing on every open would stack a handler per open.
            _settingsView.Validated += written =>
            {
                // Applied before closing, so the map that comes back already shows the new values.
                ApplySettings(written);
                CloseSettings();
                Log("settings: written and applied.");
                // Offers a restart only when the written language differs from the culture the
                // window runs in.
                _updates.OfferRestartForLanguage(_shell.Options.Culture, written.Language);
            };
            _settingsView.Cancelled += CloseSettings;
            // The settings view gets ShowUpdate as the callback for the manual check's result.
            _settingsView.CheckForUpdates += () => _updates.Check(_settingsView.ShowUpdate);
            SettingsHost.Content = _settingsView;
        }
        _settingsView.Open(_shell.Settings);
        SettingsHost.IsVisible = true;
        _settingsView.Focus();
    }

    public RoutingSession Routing => _routing;
    public LibraryViewModel LibraryModel => _library;

    private void CloseSettings()
    {
        SettingsHost.IsVisible = false;
        // Focus returns to the map so its keys work at once.
        Map.Focus();
    }

    /// <summary>Recolours, repaints and re-marks every shelf from the new values.</summary>
    private void ApplySettings(AppSettings next)
    {
        //  A save that landed after Closing has run must not paint into a window that is going.
        if (_closed) return;
        var previous = _shell.Settings;
        //  The library root is switched only from the library's menu; a root written on disk
        //  elsewhere while the window is open stays unapplied until then or a restart.
        if (!string.Equals(next.LibraryRoot, previous.LibraryRoot, StringComparison.OrdinalIgnoreCase))
            Log("settings: the file names another library root - switch from the library's menu.");
        // The running root is kept whatever the file says.
        _shell.Settings = next with { LibraryRoot = previous.LibraryRoot };
        //  Only when the route-relevant values moved: most saves change nothing routing reads,
        //  and a rebuild drops the session's held domain and the hand-off between urls.
        if (next.RoutingServer != previous.RoutingServer
            || next.RoutingProfile != previous.RoutingProfile)
            _shell.Router = RoutingSession.RouterFor(next);
        PaintAccent(_shell.Settings.Accent);
        // Given the previous settings to compare against the new ones.
        _parts.Basemaps.Reconcile(previous);
        // Re-shown so the readout picks up changed options.
        _selection.Show();                       // the readout reads the options
    }

    private void WireCommands()
    {
        //  One menu per surface, each over its own command list, so a row runs only where it shows.
        Map.ContextMenu = CommandMenu.For(Map, _mapHead, _commands.Map, MapMenuOpening);
        //  No map menu while a track is shown solo.
        Map.ContextMenu.Opening += (_, e) => e.Cancel = _shell.Solo is not null;
        // The library menu is rebuilt whenever devices change, so it is built through one method.
        LibraryMenu();
        //  A device mounting or unmounting changes what the send and import lists may surface.
        _shell.Devices.CollectionChanged += (_, _) => { _commands.RefreshSendRows(); LibraryMenu(); };
        Workspace.ContextMenu = CommandMenu.For(Workspace, _workspaceHead, _commands.Workspace, WorkspaceMenuOpening);
        WaypointFiles.ContextMenu = CommandMenu.For(WaypointFiles, _waypointHead, _commands.WaypointFiles, WaypointMenuOpening);
        DeviceTree.ContextMenu = CommandMenu.For(DeviceTree, _deviceHead, _commands.Devices, DeviceMenuOpening);
        MapView.Corners(_commands);
        _commands.Refresh();
        WireHistory();
    }

    /// <summary>The library's menu: its own commands followed by the send rows for the devices.</summary>
    private void LibraryMenu()
    {
        // Each rebuild makes a new head; _libraryHead follows it so LibraryMenuOpening writes to
        // the menu now attached.
        Library.ContextMenu = CommandMenu.For(Library, _libraryHead = CommandMenu.Head(),
            _commands.Library.Concat(_commands.SendRows).ToArray(), LibraryMenuOpening);
    }

    private void WireHistory()
    {
        History.SelectionChanged += (_, _) => RefreshHistoryBar();
        NameVersion.Click += (_, _) =>
        {
            if (Picked() is not { } row) return;
            VersionEditor.Text = row.Description;
            VersionEditor.IsVisible = true;
            VersionEditor.Focus(); VersionEditor.SelectAll();
        };
        VersionEditor.KeyDown += (_, e) =>
        {
            // Escape and losing focus both hide the box without naming; only Enter names the
            // version.
            if (e.Key == Key.Escape) { VersionEditor.IsVisible = false; return; }
            if (e.Key != Key.Enter) return;
            // A null Text is saved as an empty name.
            if (Picked() is { } row) _versions.Name(row, VersionEditor.Text ?? "");
            VersionEditor.IsVisible = false;
        };
        VersionEditor.LostFocus += (_, _) => VersionEditor.IsVisible = false;
        ExportVersion.Click += (_, _) => { if (Picked() is { } row) _versions.Export(row); };
        RefreshHistoryBar();
    }

    private VersionRow Picked() => History.SelectedItem as VersionRow;
    /// <summary>Disabled, not hidden: a bar that disappeared looked like a removed surface.</summary>
    private void RefreshHistoryBar()
    {
        var picked = Picked() is not null;
        NameVersion.IsEnabled = picked;
        ExportVersion.IsEnabled = picked;
        ToolTip.SetTip(NameVersion, _shell.Strings[picked ? "Command.NameVersion" : "Refusal.NoVersionPicked"]);
        ToolTip.SetTip(ExportVersion, _shell.Strings[picked ? "Command.ExportVersion" : "Refusal.NoVersionPicked"]);
    }

    private void OpenFromLibrary(LibraryNode node)
    {
        // Waypoint files and maps have their own openers; anything else goes to the workspace.
        switch (node?.File?.Kind)
        {
            case LibraryFileKind.Waypoints:
                _waypoints.OpenFile(node.File.Path, true);
                break;
            case LibraryFileKind.Map:
                _parts.Basemaps.AddLocal(node.File.Path);
                break;
            default:
                _workspace.Open(node);
                break;
        }
    }

    //  Each menu's header names what it acts on, read as the menu opens.
    private void MapMenuOpening()
    {
        if (MapView.MenuHeader() is { } header) _mapHead.Header = header;
        _commands.RefreshMap();
    }
    private void LibraryMenuOpening()
    {
        var picked = Library.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>();
        var pickedFiles = LibraryViewModel.PickedFiles(picked);
        // Zero picked shows the panel's name, one shows its name (folders through Menu.Folder),
        // more show the count.
        _libraryHead.Header = picked.Count switch
        {
            0 => _shell.Strings["Menu.Library"],
            1 => picked[0].IsFolder ? _shell.Strings.Format("Menu.Folder", picked[0].Name) : picked[0].Name,
            _ => _shell.Strings.Format("Menu.Selected", picked.Count),
        };
        _commands.RefreshLibrary(pickedFiles.Count);
    }
    private void WorkspaceMenuOpening()
    {
        var picked = Workspace.SelectedItems?.OfType<OpenTrack>().ToList() ?? new List<OpenTrack>();
        _workspaceHead.Header = picked.Count switch { 0 => _shell.Strings["Menu.Workspace"], 1 => picked[0].Name, _ => _shell.Strings.Format("Menu.Tracks", picked.Count) };
        _commands.RefreshWorkspace();
    }
    private void DeviceMenuOpening()
    {
        var picked = DeviceTree.SelectedItems?.OfType<LibraryNode>().ToList() ?? new List<LibraryNode>();
        _deviceHead.Header = picked.Count switch
        {
            0 => _shell.Strings["Menu.Devices"],
            1 => picked[0].IsFolder ? _shell.Strings.Format("Menu.Folder", picked[0].Name) : picked[0].Name,
            _ => _shell.Strings.Format("Menu.Selected", picked.Count),
        };
        _commands.RefreshDevices();
    }

    //  Every Waypoints command reads `PickedWaypointFile`, so the menu follows it rather than
    //  whatever row the tree's own highlight happens to sit on.
    private void WaypointMenuOpening()
    {
        _waypointHead.Header = _shell.PickedWaypointFile?.Name ?? _shell.Strings["Panel.WaypointFiles"];
        _commands.RefreshWaypointFiles();
    }

    /// <summary>F2 in the tracks list: the row's edit box renames the library file the track was opened from.</summary>
    private void RenameRow(OpenTrack track, string initial)
    {
        WorkspaceView.Rename(track, initial, typed =>
        {
            // Renamed only when the track's path matches a library file; otherwise the typed name
            // is dropped.
            if (_shell.Store?.Files.FirstOrDefault(f => Paths.Same(f.Path, track.Path)) is { } file)
                _files.Rename(new LibraryNode(file.Name, file.Path, file), typed);
        });
    }

    //  Each list paints its own accent; the map reads it when it draws.
    private void ShowAccent()
    {
        Workspace.Classes.Set("accent", _shell.Accent == SelectionHome.Workspace);
        Library.Classes.Set("accent", _shell.Accent == SelectionHome.Library);
        // The device tree shares the library's accent, as both belong to the library scope.
        DeviceTree.Classes.Set("accent", _shell.Accent == SelectionHome.Library);
        MapView.Draw();
    }

    /// <summary>One edit finished: the map, the profile and the readout follow.</summary>
    private void AfterEdit()
    {
        MapView.Draw();
        ProfileView.Draw();
        _selection.Show();
    }

    /// <summary>Runs a command from the corner list by id.</summary>
    private void Run(string id) => _commands.Corner.Single(c => c.Id == id).Run();

    private void Log(string line) => ConsoleView.Log(line);
    private void Status(string what) => _shell.Status = what;
}
