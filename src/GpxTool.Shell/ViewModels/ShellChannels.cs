namespace GpxTool.Shell.ViewModels;

/// <summary>The only ways the composition reaches out of the shell.</summary>
/// <remarks>Each of these crosses the host/plain-.NET line on its own. The map redraw
/// and the waypoint tap-to-edit listener both edit the Mapsui <c>Map</c> from a UI
/// thread, and the crash window is an Avalonia window — neither belongs on this side of
/// it. Leaving them unset makes each one a no-op with the same task shape whether it ran,
/// failed, or was cancelled, so the flows themselves stay testable without either
/// toolkit.</remarks>
public sealed class ShellChannels
{
    /// <summary>
    /// Messages are dropped unless a host sets this.
    /// </summary>
    public Action<string> Log { get; init; } = _ => { };
    /// <summary>
    /// Redraw and AfterEdit default to no-ops, so edits still run when no map is attached.
    /// </summary>
    public Action Redraw { get; init; } = () => { };
    public Action AfterEdit { get; init; } = () => { };
    public Action<OpenTrack> ZoomTo { get; init; } = _ => { };
    /// <summary>Centre the map on the spot under a slider position in the open profile
    /// panel — the marker that risks going stale the moment another interaction moves
    /// the view, renewed on each slider move instead.</summary>
    public Action<OpenTrack, int> CentreOn { get; init; } = (_, _) => { };
    /// <summary>
    /// Completes at once with null by default, so with no host set every folder pick comes back
    /// empty instead of waiting.
    /// </summary>
    public Func<Task<string?>> PickFolder { get; init; }
        = () => Task.FromResult<string?>(null);
    /// <summary>
    /// Called fresh at each use. The default empty list gives library-selection commands nothing to
    /// act on.
    /// </summary>
    public Func<IReadOnlyList<LibraryNode>> LibraryPicked { get; init; }
        = () => Array.Empty<LibraryNode>();
    /// <summary>
    /// Same contract as LibraryPicked, for the device tree's current selection.
    /// </summary>
    public Func<IReadOnlyList<LibraryNode>> DevicePicked { get; init; }
        = () => Array.Empty<LibraryNode>();
    /// <summary>Whether the history dialog is up — asked fresh on each event it would obey.</summary>
    public Func<bool> HistoryShowing { get; init; } = () => true;
    /// <summary>Runs a change of shell state on the thread that owns it.</summary>
    /// <remarks>Everything else here already does its own marshalling —
    /// <see cref="Ground"/> hops for the device, and the host redraws on the thread it
    /// listens on — so this one is for the changes nobody hands work back from: the
    /// profile panel's read-out, which arrives on the profile page's own task after
    /// <c>ExportAsync</c>. Set by the host; the default runs the work in place.</remarks>
    public Action<Action> OnUi { get; init; } = work => work();
    /// <summary>Open a web address in the browser.</summary>
    public Action<Uri> OpenUri { get; init; } = _ => { };
    /// <summary>Open a file in the application the OS picks for it.</summary>
    public Action<string> OpenFile { get; init; } = _ => { };
}
