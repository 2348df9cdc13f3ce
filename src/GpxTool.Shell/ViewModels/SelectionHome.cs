namespace GpxTool.Shell.ViewModels;

/// <summary>Where the selection was made - the place the keyboard acts on and the accent marks:
/// the map, the workspace's lists or the library's trees, or nowhere yet.</summary>
public enum SelectionHome
{
    /// <summary>
    /// No selection has been made yet, so the keyboard has no surface to act on and nothing carries
    /// the accent.
    /// </summary>
    None,
    Map,
    Workspace,
    Library,
}
