using GpxTool.Core;

namespace GpxTool.Shell.ViewModels;

/// <summary>Where the selection was made, and which tracks it concerns.</summary>
public sealed class SelectionViewModel(ShellViewModel shell, ReadOutViewModel readOut, Action redraw)
{
    private readonly ShellViewModel _shell = shell;
    private readonly ReadOutViewModel _readOut = readOut;
    // redraws the map.
    private readonly Action _redraw = redraw;

    /// <summary>Raised when a selection is made or cleared, with where it was made and whether the waypoint row is kept.</summary>
    public event Action<SelectionHome, bool>? Clearing;

    /// <summary>Raised once the selection has been inspected in the read-out.</summary>
	public event Action? Shown;

    /// <summary>Records where a new selection was made and which tracks it concerns.</summary>
    /// <param name="where">Which window the new selection is in.</param>
    /// <param name="keepWaypointRow">passed on to <see cref="Clearing"/>.</param>
    public void MadeIn(SelectionHome @where, IReadOnlyList<OpenTrack> concerns, bool keepWaypointRow = false)
    {
        // The waypoint goes before Clearing is raised, so handlers never see the old one.
        _shell.SelectedWaypoint = null;
        Clearing?.Invoke(@where, keepWaypointRow);
        // A selection made on the map lives in the tracks' own Selection, so it is kept; one made
        // anywhere else takes every track's selection off.
        if (@where != SelectionHome.Map)
        {
            foreach (OpenTrack open in _shell.Open)
            {
                open.Selection = Selection.Empty;
            }
        }
        _shell.Accent = @where;
        _shell.Concerns = concerns;
        _redraw();
    }

    /// <summary>Takes every selection off.</summary>
    public void Clear()
    {
        _shell.SelectedWaypoint = null;
        Clearing?.Invoke(SelectionHome.None, false);
        foreach (OpenTrack open in _shell.Open)
        {
            open.Selection = Selection.Empty;
        }
        _shell.Concerns = [];
        _redraw();
    }

	/// <summary>Inspect the selected waypoint, or else the tracks the selection concerns, in the read-out.</summary>
    public void Show()
    {
		if (_shell.SelectedWaypoint is { } waypoint)
        {
            _readOut.Inspect(waypoint);
		}
		else
		{
			_readOut.Inspect(_shell.Concerns);
		}
		// Shown is raised after Inspect and before ShowSelection.
		Shown?.Invoke();
		_readOut.ShowSelection(_shell.Concerns);
	}

    /// <summary>Something on the map, read at the pick: a track, or nothing.</summary>
    public void OnMap(OpenTrack? picked)
    {
        if (picked is null)
        {
            Clear(); 
        }
        else
        {
            // Concerns are the open tracks still holding a selection after the pick.
            MadeIn(SelectionHome.Map, [.. _shell.Open.Where(o =>o.HasSelection)]);
        }
		Show();
    }

    /// <summary>The map's selection changed by dragging.</summary>
    public void MovedOnMap()
    {
        // Concerns stay as they were; this re-raises Clearing and redraws.
        MadeIn(SelectionHome.Map, _shell.Concerns);
        Show();
    }

    /// <summary>Tracks picked in the workspace.</summary>
    public void InWorkspace(IReadOnlyList<OpenTrack> picked)
    {
        _shell.Picked = picked;
        if (picked.Count > 0)
        {
            MadeIn(SelectionHome.Workspace, picked);
        }
        else if (_shell.Accent == SelectionHome.Workspace)
        {
            // An empty pick clears concerns only while the workspace holds the accent, and Accent
            // stays Workspace.
            _shell.Concerns = [];
        }
        Show();
    }

    /// <summary>Library rows picked and inspected.</summary>
    /// <remarks>no tracks in Concerns here.</remarks>
    public void InLibrary(IReadOnlyList<LibraryNode> picked)
    {
        // An empty pick keeps the earlier selection, yet the read-out still inspects the empty
        // list.
        if (picked.Count > 0)
        {
            MadeIn(SelectionHome.Library, []);
        }
        _readOut.Inspect(picked);
        _readOut.ShowSelection([]);
    }

    /// <summary>Device rows picked and inspected.</summary>
    /// <remarks>no tracks in Concerns here.</remarks>
    public void OnDevice(IReadOnlyList<LibraryNode> picked)
    {
        // Unlike InLibrary, this calls MadeIn even for an empty pick.
        MadeIn(SelectionHome.Library, []);
        _readOut.Inspect(picked);
        _readOut.ShowSelection([]);
    }

    /// <summary>A waypoint inspected — its row, and the read-out shows what the row says rather than any track's stats.</summary>
    public void Waypoint(WaypointRow row, SelectionHome where)
    {
        // MadeIn clears the waypoint and leaves map selections in place for the map, so the row is
        // set and every track emptied after it. The row is kept only for the workspace.
        MadeIn(where, [], where == SelectionHome.Workspace);
        foreach (OpenTrack open in _shell.Open)
        {
            open.Selection = Selection.Empty;
        } 
        _shell.SelectedWaypoint = row;
        _readOut.Inspect(row);
        _readOut.ShowSelection([]);
        _redraw();
    }
}

/// <summary>A source folder or file, with its detail and what it holds.</summary>
public sealed record SourceRow(string Path, string Detail, bool Declared, bool Missing, IReadOnlyList<SourceRow> Children)
{
    /// <summary>The path's last part; the whole path where it has none.</summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : Path;

   /// <summary>
   /// Missing wins over everything. A row with no children still checks the disk on every read. The
   /// .mbtiles match ignores case.
   /// </summary>
   public string Glyph => Missing ? "\uE7BA" : Children.Count > 0 || Directory.Exists(Path) ? "\uE8B7" : (Path.EndsWith(".mbtiles", StringComparison.OrdinalIgnoreCase) ? "\uE81E" : "\uE8A5");
}
