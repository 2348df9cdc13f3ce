using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels
{
	/// <summary>
	/// Waypoint files and individual waypoints. The counterpart of
	/// WorkspaceViewModel for the second family of thing the program works
	/// with.
	/// </summary>
	public sealed class WaypointsViewModel
	{
		public WaypointsViewModel(ShellViewModel shell, EditingSession editing, Action<string> log, Action redraw)
		{
			_shell = shell;
			_editing = editing;
			_log = log;
			_redraw = redraw;
		}

		/// <summary>
		/// Toggle whether the clicked row shows, together with the rest of
		/// the selection where it belongs to one.
		/// </summary>
		public static void Toggle(IReadOnlyList<WaypointRow> selected, WaypointRow clicked)
		{
			var (targets, restore) = WorkspaceViewModel.Switching(selected, clicked, r => r.Shown);
			foreach (var row in targets)
				row.Shown = restore;
		}
		public static void Toggle(IReadOnlyList<OpenWaypoints> selected, OpenWaypoints clicked, bool lockToggle)
		{
			var (targets, restore) = WorkspaceViewModel.Switching(
				selected, clicked,
				f => lockToggle ? f.Locked : f.Visible,
				lockToggle ? f => f.Visible : (Func<OpenWaypoints, bool>?)null);
			foreach (var f in targets)
				if (lockToggle) f.Locked = restore;
				else f.Visible = restore;
		}

		/// <summary>
		/// Open one of the library's waypoint files. A file already open is
		/// returned as it is.
		/// `asDefault` is false when the file is opened alongside a track
		/// that carries waypoints, so it does not take over as the file new
		/// waypoints go to unless there is none yet.
		/// </summary>
		public OpenWaypoints? OpenFile(string path, bool asDefault = true)
		{
			var already = Already(path);
			if (already != null) return already;

			var entry = _shell.Store?.Files.FirstOrDefault(f => Paths.Same(f.Path, path));
			if (entry == null) { _log($"! {path} is not in the library."); return null; }

			try
			{
				var document = new OpenDocument(entry.Path, GpxDocument.Load(entry.Path));
				var mapper = _shell.WaypointMapper;
				var mapped = mapper.Read(document.Document);
				var opened = new OpenWaypoints(document, entry.IsCompound ? entry.Name : mapped.Collection.Name ?? entry.Name, mapper, mapped);
				opened.PropertyChanged += (_, _) => _redraw();
				_shell.OpenWaypoints.Add(opened);
				if (asDefault || _shell.DefaultWaypointFile == null)
					_shell.DefaultWaypointFile = opened;
				_log($"waypoints: {opened.Name} ({opened.Count})");
				_redraw();
				return opened;
			}
			catch (Exception e)
			{
				_log($"! {entry.Name}: {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// Open the waypoint files of the tracks the user opened whose files
		/// carry any, so their waypoints show and can be edited — without
		/// making them the default file.
		/// </summary>
		public void OpenWithCompound(IReadOnlyList<OpenTrack> opened)
		{
			foreach (var track in opened.Where(o => o.IsCompound))
			{
				var entry = _shell.Store?.Files.FirstOrDefault(f => Paths.Same(f.Path, track.Path));
				if (entry is { Waypoints: > 0 })
					OpenFile(entry.Path, asDefault: false);
			}
		}

		/// <summary>
		/// Close a waypoint file. Nothing of its is written; the file on disk
		/// keeps what it always kept.
		/// </summary>
		public void Close(OpenWaypoints file)
		{
			if (!_shell.OpenWaypoints.Remove(file)) return;
			if (_shell.DefaultWaypointFile == file)
				_shell.DefaultWaypointFile = _shell.OpenWaypoints.LastOrDefault();
			if (_shell.PickedWaypointFile == file) _shell.PickedWaypointFile = null;
			if (_shell.SelectedWaypoint?.File == file) _shell.SelectedWaypoint = null;
			_redraw();
		}

		/// <summary>
		/// Bring back the waypoint files a workspace knew, and their visible
		/// and locked state. One that is gone does not open.
		/// </summary>
		public void Restore(IEnumerable<WaypointFileState> files, string? defaultFile)
		{
			foreach (var saved in files)
			{
				var opened = OpenFile(saved.Path);
				if (opened != null)
				{
					opened.Visible = saved.Visible;
					opened.Locked = saved.Locked;
				}
			}
			var def = defaultFile != null ? Already(defaultFile) : null;
			if (def != null) _shell.DefaultWaypointFile = def;
		}

		/// <summary>
		/// The name a waypoint begins with, until the user replaces it.
		/// </summary>
		public string DefaultName(OpenWaypoints file)
		{
			var used = file.Collection.Waypoints.Select(w => w.Name).ToHashSet(StringComparer.Ordinal);
			var name = _shell.Strings["Waypoint.DefaultName"];
			for (var n = 2; used.Contains(name); n++)
				name = $"{_shell.Strings["Waypoint.DefaultName"]} {n}";
			return name;
		}

		/// <summary>
		/// Add a waypoint at a point. With no name the point carries its own
		/// default; one typed first is used instead. Returns null when the
		/// point did not take.
		/// </summary>
		public WaypointRow? Add(OpenWaypoints file, double latitude, double longitude, string? typed)
		{
			var name = string.IsNullOrWhiteSpace(typed) ? DefaultName(file) : typed.Trim();
			var waypoint = new Waypoint(latitude, longitude, name: name);
			var index = file.Collection.Count;
			_editing.EditWaypoints(file, _shell.Strings.Format("Version.AddedWaypoint", name),
				undo: () => file.Collection.Remove(index),
				redo: () => { file.Collection.Insert(index, waypoint); _shell.DefaultWaypointFile = file; });
			// Only when the point actually took.
			return index < file.Collection.Count && file.Collection[index] == waypoint
				? new WaypointRow(file, index) : null;
		}

		/// <summary>
		/// Every symbol a waypoint can be given.
		/// </summary>
		public static readonly IReadOnlyList<string> Symbols =
			[ "Flag", "Waypoint", "Parking Area", "Residence", "Restaurant" ];

		/// <summary>
		/// The symbols to offer, with the waypoint's own one included when it
		/// has one none of the five matches. Dropping it would let a picker
		/// write down a silent change on the file.
		/// </summary>
		public static IReadOnlyList<string> SymbolChoices(string? current) =>
			current == null || Symbols.Contains(current.Trim(), StringComparer.OrdinalIgnoreCase)
				? Symbols
				: [ ..Symbols, current ];

		/// <summary>
		/// The symbol a waypoint carries, folded to the case of the matching
		/// known symbol; one that matches none is shown as the file holds it,
		/// and a waypoint without one shows the first.
		/// </summary>
		public static string? ShownSymbol(string? current) =>
			current == null ? Symbols[0] :
			Symbols.FirstOrDefault(s => s.Equals(current.Trim(), StringComparison.OrdinalIgnoreCase)) ?? current;

		/// <summary>
		/// Rename one waypoint. A name is always kept — blank falls back to
		/// the one it had.
		/// </summary>
		public void Rename(WaypointRow row, string typed)
		{
			var name = typed.Trim();
			if (name.Length == 0) { row.File.Changed(); return; }
			Replace(row, _shell.Strings.Format("Version.RenamedWaypoint", Called(row), name), row.Waypoint with { Name = name });
		}

		/// <summary>
		/// Set one waypoint's note. Blank writes none at all — a note that
		/// says nothing is one the file shouldn't carry.
		/// </summary>
		public void SetNote(WaypointRow row, string typed) =>
			Replace(row, _shell.Strings.Format("Version.WaypointNote", Called(row)), row.Waypoint with { Note = string.IsNullOrWhiteSpace(typed) ? null : typed });

		/// <summary>
		/// Set one waypoint's symbol.
		/// </summary>
		public void SetSymbol(WaypointRow row, string symbol) =>
			Replace(row, _shell.Strings.Format("Version.WaypointIcon", Called(row), symbol), row.Waypoint with { Symbol = symbol });

		/// <summary>
		/// Move one waypoint, elevation kept where it was.
		/// </summary>
		public void Move(WaypointRow row, double latitude, double longitude) =>
			Replace(row, _shell.Strings.Format("Version.MovedWaypoint", Called(row)), row.Waypoint.MovedTo(latitude, longitude));
		public void Delete(WaypointRow row)
		{
			var (file, index) = (row.File, row.Index);
			if (index >= file.Collection.Count) return;
			var before = file.Collection[index];
			_editing.EditWaypoints(file, _shell.Strings.Format("Version.DeletedWaypoint", Called(row)),
				undo: () => file.Collection.Insert(index, before),
				redo: () => { file.Collection.Remove(index); if (_shell.SelectedWaypoint?.File == file) _shell.SelectedWaypoint = null; });
		}

		/// <summary>
		/// Move a waypoint to another open waypoint file, elevation and all
		/// else with it. Undo puts it back where it was.
		/// </summary>
		public void MoveToFile(WaypointRow row, OpenWaypoints target)
		{
			var (source, index) = (row.File, row.Index);
			if (source == target || !_shell.OpenWaypoints.Contains(target) || index >= source.Count) return;
			var waypoint = source.Collection[index];
			target.Carry(waypoint, waypoint, source);
			_editing.EditWaypoints([source, target], _shell.Strings.Format("Version.MovedWaypointToFile", Called(row), target.Name),
				undo: () => { target.Collection.Remove(target.Count - 1); source.Collection.Insert(index, waypoint); _shell.SelectedWaypoint = new(source, index); },
				redo: () => { source.Collection.Remove(index); target.Collection.Add(waypoint); _shell.SelectedWaypoint = new(target, target.Count - 1); _shell.DefaultWaypointFile = target; });
		}

		private string Called(WaypointRow row) => row.Name ?? _shell.Strings["Inspector.Unnamed"];

		private void Replace(WaypointRow row, string action, Waypoint after)
		{
			var (file, index) = (row.File, row.Index);
			if (index >= file.Collection.Count) return;
			var before = file.Collection[index];
			if (before == after) return;
			file.Carry(before, after);
			_editing.EditWaypoints(file, action,
				undo: () => { file.Collection.Remove(index); file.Collection.Insert(index, before); },
				redo: () => { file.Collection.Remove(index); file.Collection.Insert(index, after); });
		}

		/// <summary>
		/// Whether a waypoint file is already open, by its file.
		/// </summary>
		public OpenWaypoints? Already(string path) =>
			_shell.OpenWaypoints.FirstOrDefault(o => Paths.Same(o.Path, path));

		private readonly ShellViewModel _shell;
		private readonly EditingSession _editing;
		private readonly Action<string> _log;
		private readonly Action _redraw;
	}
}
