using System.Collections.Generic;

namespace GpxTool.Shell.ViewModels;

#region Types
/// <summary>
/// Everything the Library's and the menus' commands need, in one
/// place, instead of each of them being built as a copy of a few lines that
/// differ in what they call into. A command's refusal, its status line, its
/// presence in the map, and writing a track all belong together.
/// </summary>
public sealed record CommandKit(
    ShellViewModel Shell,
    LibraryViewModel? Library,
    EditingSession? Editing,
    WorkspaceViewModel? Workspace,
    WaypointsViewModel? Waypoints,
    Action<string> Log,
    AskChannel Ask,
    Func<IReadOnlyList<LibraryNode>> LibraryPicked,
    Ground Ground)
{
    /// <summary>The Shell's half of the Library wiring: set once the
    /// Library exists, for the resume bookkeeping the Shell owns.</summary>
    public Action<OpenTrack>? Written { get; set; }
}
#endregion
