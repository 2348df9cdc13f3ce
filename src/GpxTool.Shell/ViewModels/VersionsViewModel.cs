using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using GpxTool.Providers.History;
using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels
{
	/// <summary>
	/// One kept version of one file, as the dialog lists it: when it was
	/// taken and what the timeline says of it. A named version keeps its
	/// name in Description.
	/// </summary>
	public sealed partial class VersionRow : ObservableObject
	{
		public VersionRow(string path, TrackVersion version, string note = "")
		{
			Path = path;
			Note = note;
			Id = version.Id;
			// Local time in a fixed "MM-dd HH:mm" form, for example "03-14 09:05". Export also
			// builds the file name from this text.
			When = version.When.LocalDateTime.ToString("MM-dd HH:mm");
			_description = version.Description;
			_named = version.Named;
		}

		public string Path { get; }
		public string Id { get; }
		public string When { get; }
		public string Note { get; }
		public string Mark => Named ? "★" : "";

		[ObservableProperty]
		private string _description;

		[ObservableProperty, NotifyPropertyChangedFor(nameof(Mark))]
		private bool _named;
	}

	/// <summary>
	/// The version dialog's work. It reads one file's timeline out of the
	/// editing session's history; a library that keeps none says so.
	/// Naming changes the row under the dialog's eyes; an export rescans
	/// the library so the new file shows.
	/// </summary>
	public sealed class VersionsViewModel
	{
		public VersionsViewModel(Action rescan, EditingSession editing, Action<string> log)
		{
			_rescan = rescan;
			_editing = editing;
			_log = log;
		}

		/// <summary>
		/// Name the version. The name is what the user typed, trimmed; blank
		/// keeps the version unnamed. False when there is nothing to name.
		/// </summary>
		public bool Name(VersionRow row, string name)
		{
			// A blank name is refused here, before history is touched, so a blank entry never
			// clears an existing name.
			name = name.Trim();
			if (name.Length == 0) return false;

			var history = _editing.History;
			if (history == null) { _log($"! {Path.GetFileName(row.Path)}: this library keeps no history."); return false; }

			// The row changes only once history has accepted the name; when the version is gone,
			// the row stays as it was.
			if (!history.Name(row.Id, name)) { _log("! that version is not in this library's history any more."); return false; }

			row.Description = name;
			// Setting Named also raises a change for Mark, so the star shows at once.
			row.Named = true;
			return true;
		}

		/// <summary>
		/// Write the version out as a file of its own, its name carrying the
		/// time the version was taken. It joins the library as its own file;
		/// returns its path, or null when there was nothing to write.
		/// </summary>
		public string Export(VersionRow row)
		{
			var history = _editing.History;
			if (history == null) { _log($"! {Path.GetFileName(row.Path)}: this library keeps no history."); return null; }

			var bytes = history.Read(row.Path, row.Id);
			if (bytes == null) { _log($"! {Path.GetFileName(row.Path)}: that version does not hold this file."); return null; }

			try
			{
				// A colon cannot appear in a Windows file name, so "09:05" becomes "09h05", for
				// example "ride (03-14 09h05)".
				var name = $"{Path.GetFileNameWithoutExtension(row.Path)} ({row.When.Replace(':', 'h')})";
				var written = Gpx.TrackFile.WriteBytes(row.Path, name, bytes);
				// The rescan runs only after a successful write, so the new file is listed.
				_rescan();
				_log($"exported {Path.GetFileName(written)}");
				return written;
			}
			catch (Exception e)
			{
				_log($"! {Path.GetFileName(row.Path)}: {e.Message}");
				return null;
			}
		}

		private readonly Action _rescan;
		private readonly EditingSession _editing;
		private readonly Action<string> _log;
	}
}
