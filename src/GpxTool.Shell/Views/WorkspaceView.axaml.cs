using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GpxTool.Shell.Behaviours;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

public partial class WorkspaceView : UserControl
{
    public WorkspaceView()
    {
        InitializeComponent();
        // Tunnel routing sees the press on its way down, before the bubbling handlers of a row or
        // a button inside it can mark it handled.
        WorkspacePanel.AddHandler(InputElement.PointerPressedEvent, BackgroundPressed,
            RoutingStrategies.Tunnel);
    }

    // A press that didn't land on a row or a chip clears any selection — the
    // conventional "click empty space to deselect" the VS Code explorer has.
    private void BackgroundPressed(object? sender, PointerPressedEventArgs e)
    {
        var source = e.Source as Visual;
        // Only the left button clears; other buttons leave the selection as it is.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A press inside a header is left to the header's own controls.
        if (Within<Border>(source, b => b.Classes.Contains("header")))
        {
            return;
        }

        // A press on a row is left to the list, which selects or extends from it.
        if (Within<ListBoxItem>(source, _ => true))
        {
            return;
        }

        // With no selection list there is nothing to clear.
        Workspace.SelectedItems?.Clear();
    }

    // When the selection moves elsewhere, this panel lets go of its own: the waypoint row unless
    // asked to keep it, the track rows unless the workspace is the one that keeps.
    public void Follow(SelectionViewModel selection)
    {
        selection.Clearing += (keep, keepWaypointRow) =>
        {
            // Only a marker row is let go; a selected waypoint file stays selected.
            if (!keepWaypointRow && WaypointFiles.SelectedItem is WaypointRow)
            {
                WaypointFiles.SelectedItem = null;
            }

            if (keep != SelectionHome.Workspace)
            {
                Workspace.SelectedItems?.Clear();
            }
        };
    }

    // Start the tab's rename on its row. Rows are virtualised: a tab far past the viewport has no
    // container to float over, and then no rename starts.
    public void Rename(OpenTrack track, string initial, Action<string> keep)
    {
        // Lay out first, so that a row just added or scrolled to is realised before the search.
        UpdateLayout();
        var row = Workspace.GetRealizedContainers().OfType<ListBoxItem>()
            .FirstOrDefault(r => r.DataContext == track);
        if (row is not null)
        {
            RowRename.Start(row, initial, keep, Workspace);
        }
    }

    // The clicked row's eye or lock; the view model decides how it carries over to the rest of
    // the selection.
    private void GutterClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control gutter || gutter.DataContext is not OpenTrack track)
        {
            return;
        }

        // The gutter's Tag picks the toggle: "lock" for the lock, anything else for the eye. With
        // no selection list the selection counts as empty.
        WorkspaceViewModel.Toggle(Workspace.SelectedItems?.OfType<OpenTrack>().ToList() ?? [],
            track, gutter.Tag as string == "lock");
    }

    private void WaypointGutterClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: OpenWaypoints { } file } gutter)
        {
            return;
        }

        WaypointsViewModel.Toggle(WaypointFiles.SelectedItems?.OfType<OpenWaypoints>().ToList() ?? [],
            file, gutter.Tag as string == "lock");
    }

    // A marker's own eye; the selected markers toggle along with it.
    private void WaypointEyeClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: WaypointRow row })
        {
            return;
        }

        WaypointsViewModel.Toggle(WaypointFiles.SelectedItems.OfType<WaypointRow>().ToList(), row);
    }

    public event Action<OpenWaypoints, int?>? WaypointZoomAsked;
    public event Action<OpenWaypoints>? WaypointCloseAsked;

    private void WaypointCloseClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is OpenWaypoints { } file)
        {
            WaypointCloseAsked?.Invoke(file);
        }
    }

    // A file's target frames the whole file; a marker's frames that marker alone.
    private void WaypointTargetClicked(object? sender, RoutedEventArgs e)
    {
        switch ((sender as Control)?.DataContext)
        {
            case OpenWaypoints { } file:
                // A null index frames the whole file.
                WaypointZoomAsked?.Invoke(file, null);
                break;
            case WaypointRow { } row:
                WaypointZoomAsked?.Invoke(row.File, row.Index);
                break;
        }
    }

    private void FoldClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: OpenTrack track })
        {
            return;
        }

        // Rows folded away leave the selection.
        foreach (var placed in WorkspaceViewModel.Fold(track))
        {
            // Fold hands back the rows it hid; a hidden row must not stay selected.
            Workspace.SelectedItems?.Remove(placed);
        }
    }

    public event Action<OpenTrack>? ZoomAsked;
    public event Action? NewTrackAsked;

    private void NewTrackClicked(object? sender, RoutedEventArgs e) => NewTrackAsked?.Invoke();

    private void TargetClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: OpenTrack track })
        {
            ZoomAsked?.Invoke(track);
        }
    }

    public event Action<IReadOnlyList<OpenTrack>>? CloseAsked;

    // A gesture governs whatever is selected — a row outside that takes the gesture alone.
    private void CloseClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: OpenTrack track })
        {
            return;
        }

        var selected = Workspace.SelectedItems?.OfType<OpenTrack>().ToList() ?? [];
        // With A and B selected, closing A closes both, and closing an unselected C closes only C.
        CloseAsked?.Invoke(selected.Contains(track) ? selected : [track]);
    }

    /// <summary>
    /// Whether any visual from <paramref name="from"/> up satisfies <paramref name="ok"/>.
    /// </summary>
    internal static bool Within<T>(Visual? from, Func<T, bool> ok) where T : Visual
        => from is not null && from.GetSelfAndVisualAncestors().OfType<T>().Any(ok);
}
