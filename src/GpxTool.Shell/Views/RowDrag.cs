using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GpxTool.Shell.ViewModels;
using System.Runtime.CompilerServices;

namespace GpxTool.Shell.Views;

/// <summary>
/// Dragging rows within the window: the library, the workspace and the device
/// tree are all covered by one handler per gesture installed on the window,
/// and where a row lands decides what the drop means.
/// </summary>
public static class RowDrag
{
    /// <summary>
    /// In window units, compared with |dx|+|dy| since the press: moving 3 across and 2 down (5) is
    /// still a click.
    /// </summary>
    private const double Threshold = 6d;

    /// <summary>
    /// What each attached window hands files dropped from outside to.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Drop> Attached = [];

    /// <summary>
    /// Installs the window's handlers for dragging rows between the library,
    /// the device tree and the worktable, and for dropping files from outside
    /// onto worktable rows.
    /// </summary>
    /// <param name="window">The window to own the dragging.</param>
    /// <param name="workspace">The worktable.</param>
    /// <param name="dropped">What a file dropped onto a workspace row is
    /// handed as a variant of that row.</param>
    /// <param name="opened">What a library row dropped onto the worktable is
    /// handed to be opened.</param>
    /// <param name="filesDropped">What files dropped from outside the
    /// window are handed as variants of the row under the pointer.</param>
    /// <param name="library">The library, whose own rows move and accept.</param>
    /// <param name="moved">What a library row dragged onto another row,
    /// or onto empty space (null) for the root, is handed.</param>
    /// <param name="devices">The device tree, whose files may be dropped on
    /// the library tree to import them.</param>
    /// <param name="imported">What a file dragged from a device onto the
    /// library is handed, with the row under the pointer as the folder the
    /// import lands in; null on no folder is the root.</param>
    public static void Attach(
        Window window, ListBox workspace,
        Action<OpenTrack, string> dropped, Action<LibraryNode> opened,
        Action<OpenTrack, IReadOnlyList<string>> filesDropped,
        TreeView library, Action<LibraryNode, LibraryNode?> moved,
        TreeView devices, Action<LibraryNode, LibraryNode?> imported)
    {
        string? from = null;
        LibraryNode? pressed = null;
        LibraryNode? fromDevice = null;
        var start = new Point();
        var dragging = false;
        Control? marked = null;

        // Tunnel with handledEventsToo lets the window see each press before the lists and trees
        // under it, even those that mark the press handled.
        window.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Every press starts clean, so state left by a gesture whose release never arrived
            // cannot carry into this one.
            from = null;
            pressed = null;
            fromDevice = null;
            dragging = false;
            if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed
                || e.Source is not Visual at)
            {
                return;
            }

            // Each is null unless the press was on that very tree's rows, so at most one of the
            // two is set.
            pressed = TreeRow(at, library);
            fromDevice = TreeRow(at, devices);
            // A library file's path, or else the worktable row's, is what a
            // drop onto a worktable row receives as another variant.
            from = pressed is { File.Kind: Providers.Library.LibraryFileKind.Track, Path: { } path }
                ? path : OpenRow(at)?.Path;
            start = e.GetPosition(window);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        window.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (from is null && pressed is null && fromDevice is null)
            {
                return;
            }

            var to = e.GetPosition(window);
            // Once dragging, the threshold is not checked again, so moving back near the start
            // keeps the drag.
            if (!dragging &&
                Math.Abs(to.X - start.X) + Math.Abs(to.Y - start.Y) < Threshold)
            {
                return;
            }

            dragging = true;
            window.Cursor = new Cursor(StandardCursorType.DragMove);
            Mark(window.InputHitTest(to) is Visual at && Over(at) is { } target ? target : null);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        window.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // A release that never passed the threshold is a click and only resets below.
            if (dragging &&
                window.InputHitTest(e.GetPosition(window)) is Visual at)
            {
                // The branches are tried in this order and the first match wins: a library track
                // released over a worktable row that has a spine becomes a variant of it rather
                // than being opened.
                if (from is not null
                    && OpenRow(at) is { } row
                    && VariantCommands.SpineOf(row) is not null)
                {
                    // A dragged track lands on a worktable row as another
                    // variant of it.
                    dropped(row, from);
                }
                else if (pressed is not null && InWorkspace(at))
                {
                    opened(pressed);
                }
                else if (pressed?.Path is not null
                    && at.FindAncestorOfType<TreeView>(true) == library)
                {
                    // Only a library row with a path gets here; null, from empty tree space, means
                    // the root.
                    var destination = at.FindAncestorOfType<TreeViewItem>(true)
                        ?.DataContext as LibraryNode;
                    // Dropping a row onto itself does nothing.
                    if (destination != pressed)
                    {
                        moved(pressed, destination);
                    }
                }
                else if (fromDevice is not null
                    && at.FindAncestorOfType<TreeView>(true) == library)
                {
                    // The row under the pointer is handed as it is, folder or not; null means the
                    // root.
                    imported(fromDevice,
                        at.FindAncestorOfType<TreeViewItem>(true)
                            ?.DataContext as LibraryNode);
                }
            }

            // Reset on every release, whether anything was dropped or not, including the cursor
            // and the highlight.
            from = null;
            pressed = null;
            fromDevice = null;
            dragging = false;
            window.Cursor = null;
            Mark(null);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Files dragged in from outside the window may be dropped on a
        // workspace row, which receives each of them as another variant of
        // the same track.
        DragDrop.SetAllowDrop(window, true);
        window.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // None tells the platform the drop is refused, so outside files are accepted only over
            // a worktable row.
            e.DragEffects = e.DataTransfer.Formats.Contains(DataFormat.File)
                && RowAt(window, workspace, e.GetPosition(window)) is not null
                ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        // The weak table does not keep the window alive; attaching again replaces its workspace
        // and handler.
        Attached.AddOrUpdate(window, new(workspace, filesDropped));
        window.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Files without a local path are left out; with none left, Deliver does nothing.
            Deliver(window, e.GetPosition(window), (e.DataTransfer.TryGetFiles() ?? [])
                .Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        OpenTrack? OpenRow(Visual at) => RowAt(workspace, at);
        bool InWorkspace(Visual at) => at.FindAncestorOfType<ListBox>(true) == workspace;
        // Picks the highlight with the same order of tests as the release, so what is marked is
        // what a drop there would act on.
        Control? Over(Visual at)
        {
            if (from is not null && OpenRow(at) is { } row
                && VariantCommands.SpineOf(row) is not null)
            {
                return at.FindAncestorOfType<ListBoxItem>(true);
            }
            if (pressed is not null && InWorkspace(at))
            {
                return workspace;
            }
            if (pressed?.Path is null && fromDevice is null)
            {
                return null;
            }
            return InTheLibrary(at, library);
        }
        void Mark(Control? target)
        {
            // Swapping only on a change avoids re-adding the class on every move; the old target
            // loses it first.
            if (target == marked)
            {
                return;
            }
            marked?.Classes.Remove("dropTarget");
            target?.Classes.Add("dropTarget");
            marked = target;
        }
    }

    /// <summary>
    /// Hands files dropped from outside the window to the worktable row under
    /// <paramref name="at"/>, as other variants of that track. Nothing at all
    /// where no row is under the pointer.
    /// </summary>
    /// <param name="window">The window the files were dropped on.</param>
    /// <param name="at">Where the drop happened, in window coordinates.</param>
    /// <param name="files">What was dropped.</param>
    public static void Deliver(Window window, Point at, IReadOnlyList<string> files)
    {
        // Does nothing with no files, on a window never attached, or off a worktable row.
        if (files.Count == 0 || !Attached.TryGetValue(window, out var attached)
            || window.InputHitTest(at) is not Visual here
            || RowAt(attached.Workspace, here) is not { } row)
        {
            return;
        }

        attached.Files(row, files);
    }

    /// <summary>
    /// Where a dragged row should be shown as landing, or null where a drop
    /// there would not be accepted.
    /// </summary>
    /// <param name="at">The visual the pointer is over.</param>
    /// <param name="library">The library tree.</param>
    /// <returns>The row under the pointer where it is a folder or has
    /// children, else its parent row or the whole tree; null where the
    /// pointer is not over the library.</returns>
    public static Control? InTheLibrary(Visual at, TreeView library)
    {
        if (at.FindAncestorOfType<TreeView>(true) != library)
        {
            return null;
        }

        var row = at.FindAncestorOfType<TreeViewItem>(true);
        // A folder or a row with children is its own target; a plain file row gives its parent
        // row, and a top-level file or empty space gives the whole tree.
        return row?.DataContext is not LibraryNode node
            ? library
            : node.IsFolder || node.Children.Count > 0 ? row
            : row.FindAncestorOfType<TreeViewItem>()
                ?? (Control)library;
    }

    /// <summary>
    /// What is carried by a drag starting on <paramref name="pressed"/>
    /// in <paramref name="tree"/>: the whole selection where the row is part
    /// of it, the row alone where it is not, because a drag that began there
    /// intended that row whatever else happens to be selected, so the rest of
    /// the selection is left where it is rather than quietly widened or
    /// narrowed under the pointer.
    /// </summary>
    /// <param name="tree">The tree being dragged from.</param>
    /// <param name="pressed">What was pressed on.</param>
    /// <returns>What a drag is offered.</returns>
    public static IReadOnlyList<LibraryNode> Carried(TreeView tree, LibraryNode pressed)
    {
        var selected = tree.SelectedItems.OfType<LibraryNode>().ToList();
        // Only LibraryNode items of the selection count.
        return selected.Contains(pressed) ? selected : [pressed];
    }

    /// <summary>
    /// The library row <paramref name="source"/> is on, where it is on one of
    /// the library tree's rows at all.
    /// </summary>
    /// <param name="source">What a press landed on.</param>
    /// <param name="tree">The tree this press could be on.</param>
    /// <returns>The row's node, or null where the press was somewhere else
    /// (or off any row).</returns>
    public static LibraryNode? TreeRow(Visual source, TreeView tree) =>
        source.FindAncestorOfType<TreeView>(true) != tree
            ? null
            : source.FindAncestorOfType<TreeViewItem>(true)?.DataContext as LibraryNode;

    /// <summary>
    /// The worktable row <paramref name="at"/> is on, given only the point a
    /// drag stopped over it.
    /// </summary>
    /// <param name="window">The window being dragged over.</param>
    /// <param name="workspace">The worktable.</param>
    /// <param name="at">The pointer's window-relative position.</param>
    /// <returns>The row, or null where there is none there.</returns>
    private static OpenTrack? RowAt(Window window, ListBox workspace, Point at) =>
        window.InputHitTest(at) is Visual here ? RowAt(workspace, here) : null;

    /// <summary>
    /// The worktable row <paramref name="at"/> is on, where it is at all —
    /// a row of any other list is refused.
    /// </summary>
    /// <param name="workspace">The worktable.</param>
    /// <param name="at">The visual the pointer is over.</param>
    /// <returns>The row, or null where there is none there.</returns>
    private static OpenTrack? RowAt(ListBox workspace, Visual at) =>
        at.FindAncestorOfType<ListBoxItem>(true) is { DataContext: OpenTrack row } item
            && item.FindAncestorOfType<ListBox>() == workspace
                ? row : null;

    private sealed record Drop(ListBox Workspace,
        Action<OpenTrack, IReadOnlyList<string>> Files);
}
