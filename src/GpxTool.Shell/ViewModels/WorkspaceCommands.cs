using System;
using System.IO;
using System.Linq;
using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels
{
	/// <summary>
	/// The whole of the workspace at once — every track and every waypoint
	/// file.
	/// </summary>
	public sealed class WorkspaceCommands : CommandPart
	{
		public WorkspaceCommands(CommandKit kit, TrackCommands tracks) : base(kit) => _tracks = tracks;

		/// <summary>
		/// Why Close Workspace would do nothing — null while it has anything
		/// open.
		/// </summary>
		public string? Refusal =>
			Shell.Open.Count == 0 && Shell.OpenWaypoints.Count == 0 ? Strings["Refusal.NothingToClear"] : null;

		/// <summary>
		/// Close everything open. Each file with unsaved changes is asked
		/// about in turn: save it, close it without saving, or keep it open.
		/// A file that could not be written stays open too; all the rest
		/// close once every question is answered.
		/// </summary>
		public void CloseAll()
		{
			if (Refusal != null) return;

			// Distinct asks only once about a file that is open both as a track and as waypoints.
			var unsaved = Shell.Open.Select(o => o.File).Concat(Shell.OpenWaypoints.Select(w => w.File))
				.Distinct().Where(f => f.Dirty).ToList();
			var kept = new HashSet<OpenDocument>();

			// Each answer's callback calls the next question, so questions come one at a time.
			// close() is reached only after the last answer, or at once when nothing is dirty.
			void next(int at)
			{
				if (at == unsaved.Count) { close(); return; }
				var file = unsaved[at];
				Ask(Strings.Format("Question.CloseUnsaved", Path.GetFileName(file.Path)), new (string, Action)[] {
					(Strings["Answer.SaveThenClose"], () => {
						Editing.Save(
							Shell.Open.Where(o => o.File == file).ToList(),
							Shell.OpenWaypoints.Where(w => w.File == file).ToList());
						// A save that fails leaves the file dirty, and that is the only sign of
						// failure checked here.
						if (file.Dirty)
						{
							Log($"clear: {Path.GetFileName(file.Path)} could not be written, so it stays open.");
							kept.Add(file);
						}
						next(at + 1);
					}),
					(Strings["Answer.CloseWithoutSaving"], () => { Editing.SetAside([file]); next(at + 1); }),
					(Strings["Answer.KeepItOpen"], () => { kept.Add(file); next(at + 1); }) });
			}
			next(0);

			void close()
			{
				// Kept is matched by file, so every view of a kept file stays open. ToList takes a
				// copy before closing changes the open lists.
				var tracks = Shell.Open.Where(o => !kept.Contains(o.File)).ToList();
				if (tracks.Count > 0) _tracks.Close(tracks);
				foreach (var w in Shell.OpenWaypoints.Where(w => !kept.Contains(w.File)).ToList())
					Waypoints.Close(w);
				Log(kept.Count == 0 ? "clear: the workspace is empty." : $"clear: {kept.Count} kept open.");
			}
		}

		private readonly TrackCommands _tracks;
	}
}
