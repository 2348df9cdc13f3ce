using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;
using GpxTool.Providers.Map;
using GpxTool.Providers.Routing;
using GpxTool.Providers.Strings;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The window's state, the one place every panel reads and writes: what is open, what is picked
/// and where, the track in solo and its caret, the library and its tree, and the lines the status
/// bar and the inspector show. The panels, the commands and the sessions hold it rather than each
/// other, and the views follow it through <see cref="ObservableObject.PropertyChanged"/>.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    public ShellViewModel(IStrings strings, ShellOptions options, SkiaTrackRenderer renderer)
    {
        // Strings is set once and never replaced, which is what lets the titles and tips below be
        // plain getters that raise no change notification.
        Strings = strings;
        Options = options;
        Renderer = renderer;
        //  The counts beside the section heads follow what is open and what is plugged in.
        OpenWaypoints.CollectionChanged += (_, _) => OnPropertyChanged(nameof(WaypointFileCountText));
        Devices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DevicesCount));
    }

    /// <summary>The words of this run's language, for every panel alike.</summary>
    public IStrings Strings { get; }

    /// <summary>What the command line and the host decided before the window opened.</summary>
    public ShellOptions Options { get; }

    /// <summary>Draws the tracks into the map; released with the window.</summary>
    public SkiaTrackRenderer Renderer { get; }

    /// <summary>Reads a document's tracks and writes them back, one for every open file.</summary>
    public GpxTrackMapper Mapper { get; } = new();

    /// <summary>The same for a document's waypoints.</summary>
    public GpxWaypointMapper WaypointMapper { get; } = new();

    /// <summary>The workspace's tracks, in their rows' order.</summary>
    public ObservableCollection<OpenTrack> Open { get; } = [];

    /// <summary>The waypoint files open beside the tracks.</summary>
    public ObservableCollection<OpenWaypoints> OpenWaypoints { get; } = [];

    /// <summary>The library's tree, rebuilt from the store.</summary>
    public ObservableCollection<LibraryNode> Tree { get; } = [];

    /// <summary>One row per plugged GPS device, each with its own tree.</summary>
    public ObservableCollection<LibraryNode> Devices { get; } = [];

    /// <summary>The settings in force; a save or an outside edit replaces them whole.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsConsole))]
    public partial AppSettings Settings { get; set; } = new();

    /// <summary>The keyboard map read beside the settings.</summary>
    public KeyBindings? Keys { get; set; }

    /// <summary>Whether the Console tab shows: the settings' choice, or the build's where they make none.</summary>
    public bool ShowsConsole => Settings.Console ?? Product.ConsoleByDefault;

    /// <summary>The key that turns a solo press into a move, as the settings pick it.</summary>
    public EditModifier EditModifier => Settings.EditModifier;

    /// <summary>The open library, or null while none is.</summary>
    public LibraryStore? Store { get; set; }

    /// <summary>What the library's folder was found to be when it was read - asked again about its history.</summary>
    public LibraryStatus LibraryState { get; set; } = default!;

    /// <summary>The folder shown beside the library's head; empty while none is open.</summary>
    [ObservableProperty]
    public partial string LibraryFolder { get; set; } = "";

    /// <summary>What the library is reading while its tree builds, or null: the overlay shows while it is set.</summary>
    [ObservableProperty]
    public partial string? LibraryLoading { get; set; }

    /// <summary>Whether the library's menu offers to start keeping versions: nothing records yet.</summary>
    [ObservableProperty]
    public partial bool CanSetUpHistory { get; set; }

    /// <summary>The routing server's client, or null where the settings name none.</summary>
    public BRouter? Router { get; set; }

    /// <summary>The track shown alone for drawing, or null.</summary>
    [ObservableProperty]
    public partial OpenTrack? Solo { get; set; }

    /// <summary>The point of the solo track a click adds after.</summary>
    [ObservableProperty]
    public partial int Caret { get; set; }

    /// <summary>Whether solo drawing follows the roads.</summary>
    [ObservableProperty]
    public partial bool Magnet { get; set; }

    /// <summary>Where the last selection was made: the place the keyboard acts on and the accent marks.</summary>
    [ObservableProperty]
    public partial SelectionHome Accent { get; set; }

    /// <summary>The rows picked in the workspace's track list.</summary>
    public IReadOnlyList<OpenTrack> Picked { get; set; } = [];

    /// <summary>The tracks the selection is about, wherever it was made; the profile draws them.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<OpenTrack> Concerns { get; set; } = [];

    /// <summary>The points last cut or copied, for a paste.</summary>
    public TrackPoint[] Clipboard { get; set; } = [];

    /// <summary>The waypoint inspected, or null: while set it, not the tracks, is what the edits act on.</summary>
    [ObservableProperty]
    public partial WaypointRow? SelectedWaypoint { get; set; }

    /// <summary>The waypoint file picked in its list - what that list's menu acts on.</summary>
    public OpenWaypoints? PickedWaypointFile { get; set; }

    /// <summary>The file a waypoint added on the map goes to.</summary>
    public OpenWaypoints? DefaultWaypointFile { get; set; }

    /// <summary>A variant's end waiting for the press on its spine that attaches it.</summary>
    public (OpenTrack Variant, JunctionEnd End)? Attaching { get; set; }

    /// <summary>Where the map's last right press landed: on a point, or else on the ground.</summary>
    public (double Lat, double Lon)? RightPlace { get; set; }

    /// <summary>The ground under the last right press, or null where it landed on a track.</summary>
    public (double Lat, double Lon)? RightGround { get; set; }

    /// <summary>The broken junction mark under the last right press.</summary>
    public (OpenTrack Track, JunctionEnd End)? RightBroken { get; set; }

    /// <summary>The point of a track the pointer is over on the map.</summary>
    [ObservableProperty]
    public partial (OpenTrack Track, int Index)? MapHover { get; set; }

    /// <summary>The points under the pointer on the profile, one per track it shows.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<(OpenTrack Track, int Index)> ProfileHover { get; set; } = [];

    /// <summary>The repair the pointer is on, drawn on the map before it is chosen.</summary>
    [ObservableProperty]
    public partial Repair? Previewing { get; set; }

    /// <summary>The heights waiting for Apply or Cancel; the tools panel shows them instead of its chips.</summary>
    [ObservableProperty]
    public partial ElevationPreview? Resolving { get; set; }

    /// <summary>The download of elevation tiles under way, or the line of the last that failed.</summary>
    [ObservableProperty]
    public partial ElevationFetch? FetchingElevation { get; set; }

    /// <summary>Asks where a new track is written; the window sets the file picker in.</summary>
    public Func<Task<string?>> PickNewTrackPath { get; set; } = () => Task.FromResult<string?>(null);

    /// <summary>The status bar's line.</summary>
    [ObservableProperty]
    public partial string Status { get; set; } = "";

    /// <summary>The status bar's right end: the selection's figures, or that nothing records.</summary>
    [ObservableProperty]
    public partial string StatusRight { get; set; } = "";

    /// <summary>The inspector's reading of what is selected.</summary>
    [ObservableProperty]
    public partial string Inspector { get; set; } = "";

    /// <summary>The versions of the file the inspector shows.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<VersionRow> Versions { get; set; } = [];

    /// <summary>What the History tab says in place of versions: loading, none yet, no history.</summary>
    [ObservableProperty]
    public partial string VersionsMessage { get; set; } = "";

    //  The heads and tips the panels show, in this run's words.

    public string WorkspaceTitle => Strings["Panel.Workspace"];
    /// <summary>
    /// Each of these is read through Strings on every get; none is cached, and none has a change
    /// notification, since the language cannot change during a run.
    /// </summary>
    public string ClearWorkspaceTip => Strings["Workspace.CloseAll"];
    public string NewTrackTip => Strings["Workspace.NewTrack"];
    public string WaypointsTitle => Strings["Panel.WaypointFiles"];
    /// <summary>
    /// Format takes the count as its argument, so the wording of one against many belongs to the
    /// string, not to this code.
    /// </summary>
    public string WaypointFileCountText => Strings.Format("Panel.WaypointFilesOpen", OpenWaypoints.Count);
    public string VisibleTip => Strings["Gutter.Visible"];
    public string LockTip => Strings["Gutter.Lock"];
    public string ZoomTip => Strings["Gutter.Target"];
    public string CloseTip => Strings["Gutter.Close"];
    public string FoldTip => Strings["Workspace.Fold"];
    public string UnsavedTip => Strings["Workspace.Unsaved"];
    public string LinkedTip => Strings["Workspace.ToAttach"];
    public string WaypointLockTip => Strings["Gutter.WaypointLock"];
    public string WaypointZoomTip => Strings["Gutter.WaypointTarget"];
    public string LibraryTitle => Strings["Panel.Library"];
    public string LocateTip => Strings["Library.LocateTrack"];
    public string CollapseAllTip => Strings["Library.CollapseAll"];
    public string LibraryMenuTip => Strings["Menu.Library"];
    public string ChooseLibraryText => Strings["Library.Choose"];
    public string SetUpHistoryText => Strings["Library.SetUpHistory"];
    public string SearchPlaceholder => Strings["Library.Search"];
    public string ClearSearchTip => Strings["Library.SearchClear"];
    public string DevicesTitle => Strings["Panel.Devices"];
    /// <summary>
    /// Raised from the constructor's handler on Devices whenever a device is added or removed.
    /// </summary>
    public string DevicesCount => Strings.Format("Panel.DevicesConnected", Devices.Count);
    public string PanelConsole => Strings["Panel.Console"];
}
