using System;
using System.Collections.Generic;
using System.Linq;
using GpxTool.Core;

namespace GpxTool.Shell.ViewModels;

public sealed class SoloCommands : CommandPart
{
	private ElevationCommands elevationCommands;

	public SoloCommands(CommandKit kit, ElevationCommands elevation) : base(kit) => elevationCommands = elevation;

	// The visit, while one is open
	// ---------------------------------
	internal object Visit => _visit;
	private object _visit;

	// Between visits, nothing is held
	// -------------------------------

	internal void Forget() => _visit = null;

	// The visit

	public void EnterSolo(OpenTrack track, int? caret = null, Action entered = null)
	{
		// Entering the track already in Solo does nothing.
		if (track == null || track == Shell.Solo) return;
		LibraryModel.EnsureHistory(() => Editing.LaidOutThen(track, () =>
		{
			var from = Shell.Solo;
			var fromCaret = Shell.Caret;

			// With no caret given, the caret goes to the last point, which is -1 on an empty
			// track.
			var toCaret = caret ?? track.Track.Count - 1;
			var visit = new object();

			foreach (var other in Shell.Open) other.Selection = Selection.Empty;
			track.Visible = true;
			// Undo brings back the earlier Solo and caret, and redo restores this one.
			Editing.Mark(visit, $"Solo on {track.Name}",
				() => { Shell.Caret = fromCaret; Shell.Solo = from; },
				() => { Shell.Caret = toCaret;  Shell.Solo = track; });
			// Kept so LeaveSolo and DiscardSolo can find this visit's mark in the history.
			_visit = visit;

			// Magnet on, whatever the toolbar had it as when the visit began
			Shell.Magnet = true;
			entered?.Invoke();
		}));
	}

	// The caret settles on the handle before the stack at the index
	public void PlaceCaret(int index)
	{
		var track = Shell.Solo;
		if (track == null) return;
		Shell.Caret = track.Track.PreviousHandle(
			Selection.StackAt(track.Track, index, Shell.Settings.GestureStackRadiusMetres).End);
	}

	// --- the endpoints of a variant's run -----------------------------
	public static bool PinnedEnd(OpenTrack track, int index) =>
		track.Resolved is { } variant && track.Track.Count > 0
		&& ((variant.Start is { IsAttached: true } && index == 0)
			|| (variant.End is { IsAttached: true } && index == track.Track.Count - 1));

	// Why the point at `index` cannot be removed - the refusal, or null where the edit stands
	public string? JunctionRefusal(OpenTrack track, int index)
	{
		if (PinnedEnd(track, index)) return Strings["Refusal.PinnedEnd"];
		var on = track.Variants.Where(v => v.Resolved is { } variant
			&& new[] { variant.Start, variant.End }.Any(j => j is { } here && here.IsAttached && here.SpineIndex == index))
			.Select(v => v.Name).ToList();
		return on.Count == 0 ? null : Strings.Format("Refusal.SpineJunction", string.Join(", ", on));
	}

	// The drag's hold back - whether a point cannot be lifted
	public bool RefusesToMove(OpenTrack track, int index)
	{
		if (!PinnedEnd(track, index)) return false;
		Log($"! {Strings["Refusal.PinnedEnd"]}");

		return true;
	}

	// Whether a point goes in before the start rather than after the caret:
	// the caret on the first point of a longer track whose start is free
	internal static bool InsertsBefore(OpenTrack track, int caret) =>
		caret == 0 && track.Track.Count > 1 && !PinnedEnd(track, 0);

	// Inserts after the caret; the caret steps onto the point it made
	public bool InsertAtCaret(double latitude, double longitude)
	{
		var track = Shell.Solo;
		if (track == null) return false;
		var count = track.Track.Count;
		var caret = count == 0 ? 0 : Math.Clamp(Shell.Caret, 0, count - 1);

		// -1 stands for "before the first point": InsertBetween inserts at after + 1, so the point
		// lands at 0, and the caret, set to at + 1, lands on it too. Otherwise the point goes in
		// at caret + 1.
		var at = count == 0 || InsertsBefore(track, caret) ? -1 : Math.Clamp(Shell.Caret, 0, count - 1);
		InsertBetween(track, at, latitude, longitude, false);
		// An unchanged count means the edit did not take, so the caret stays where it was.
		if (track.Track.Count == count) return false;
		Shell.Caret = at + 1;

		return true;
	}

	public void TakeBackInsert()
	{
		if (Shell.Solo == null || !Editing.TakeBack()) return;
		// After an insert is undone, the caret steps back one, never below 0.
		Shell.Caret = Math.Max(0, Shell.Caret - 1);
	}

	// Removes the given points, bar those a junction holds, in one edit onto the history
	public void RemovePoints(OpenTrack track, IReadOnlyCollection<int> indices)
	{
		// Indices out of range are dropped, and duplicates fold into one.
		var gone = indices.Where(i => i >= 0 && i < track.Track.Count).ToHashSet();
		// Only the first refusal is logged. The refused points are dropped and the rest are still
		// removed.
		if (gone.Select(i => JunctionRefusal(track, i)).FirstOrDefault(r => r != null) is { } refusal)
		{
			gone.RemoveWhere(i => JunctionRefusal(track, i) != null);
			Log($"! {refusal}");
		}
		if (gone.Count == 0) return;


		// The caret is clamped into range, and it is 0 on an empty track.
		var index = Math.Clamp(Shell.Caret, 0, Math.Max(0, track.Track.Count - 1));
		// Counts the kept points ahead of the caret. With the caret on 5 and {2, 5} removed, that
		// is 4, and the caret settles on 3. With only {2} removed, it settles on 4, which is the
		// old point 5.
		var survivors = Enumerable.Range(0, index).Count(i => !gone.Contains(i));

		var step = gone.Count == 1 ? $"Removed point {gone.First()}" : $"Removed {gone.Count} points";
		var before = track.Track.Count;
		Editing.Edit([track], $"{step} of {track.Name}", new Dictionary<OpenTrack, string> { [track] = step },
			() => track.Track.Delete(Selection.Of(gone.Select(i => new Run(i, i)))));

		// The caret keeps its place among the survivors, stepping back if its own point went
		if (track.Track.Count < before)
			Shell.Caret = gone.Contains(index) ? Math.Max(0, survivors - 1) : survivors;
	}

	// Removes the stack at `index` on the track in Solo
	public void RemoveAt(int index)
	{
		var track = Shell.Solo;
		if (track == null || track.Track.Count == 0) return;

		RemovePoints(track, StackTaken(track, index));
	}

	// Removes at the caret
	public void Backspace()
	{
		var track = Shell.Solo;
		if (track == null || track.Track.Count == 0) return;

		RemoveAt(Math.Clamp(Shell.Caret, 0, track.Track.Count - 1));
	}

	// A stroke's points, laid down one after another from where the caret
	// stands; the caret climbs to the last of them
	public void InsertStroke(IReadOnlyList<(double Latitude, double Longitude)> points)
	{
		if (points.Count == 0 || Shell.Solo is not { } track) return;

		var count = track.Track.Count;
		var caret = count == 0 ? 0 : Math.Clamp(Shell.Caret, 0, count - 1);

		// Whether the stroke goes in before the start
		var before = count > 0 && InsertsBefore(track, caret);

		// Without reversing, the stroke follows the caret's point, starting at caret + 1.
		var at = count == 0 || before ? 0 : caret + 1;

		// Laid in the order drawn; before the start the stroke is laid back to
		// front, so it runs away from the point the caret stands on
		var laid = points.Select(p => new TrackPoint(p.Latitude, p.Longitude, elevationCommands.HeightAt(p.Latitude, p.Longitude))).ToArray();
		// Drawn p1..p3 become p3, p2, p1 pasted at 0. The caret's 0 then sits on p3, the last
		// drawn, and p1 meets the old first point.
		if (before) Array.Reverse(laid);
		var step = laid.Length == 1 ? "Drew a point" : $"Drew {laid.Length} points";
		Editing.Edit([track], $"{step} on {track.Name}", new Dictionary<OpenTrack, string> { [track] = step },
			() => track.Track.Paste(at, laid));

		// Where nothing was laid, the caret stays
		if (track.Track.Count > count)
			Shell.Caret = before ? 0 : at + laid.Length - 1;
	}

	// The points that would be taken - the whole stack when stacks collapse,
	// else only its end point
	public int[] StackTaken(OpenTrack track, int index)
	{
		var stack = Selection.StackAt(track.Track, index, Shell.Settings.GestureStackRadiusMetres);

		return Shell.Settings.CollapseStacks ? [.. stack.Indices] : [stack.End];
	}

	// --- holding a track on its own ------------------
	public void LeaveSolo()
	{
		if (Shell.Solo is not { } track) return;

		// A visit with nothing in it is not worth the stack an undo would walk
		if (_visit is { } visit && Editing.DropLast(visit))
			Shell.Solo = null;
		else
			Editing.Mark(new object(), $"Left Solo on {track.Name}",
				() => Shell.Solo = track, () => Shell.Solo = null);
		// Cleared on both paths, so a later DiscardSolo finds no visit to unwind.
		_visit = null;
	}

	// --- the visit that did not happen --------------------
	public void DiscardSolo()
	{
		if (Shell.Solo == null || _visit is not { } visit || !Editing.Holds(visit)) return;
		while (Editing.UndoToken != visit) Editing.Undo();
		LeaveSolo();
	}

	public void InsertBetween(OpenTrack track, int after, double latitude, double longitude, bool askAboutHistory = true)
	{
		var step = after == -1 ? "Added a point before the start"
			: after == track.Track.Count - 1 ? "Added a point after the end"
			: $"Inserted a point after {after}";
		var tracks = new List<OpenTrack> { track };
		var steps = new Dictionary<OpenTrack, string> { [track] = step };
		var placed = new TrackPoint(latitude, longitude, elevationCommands.HeightAt(latitude, longitude));
		if (askAboutHistory)
		{
			Edit(tracks, $"{step} of {track.Name}", steps, () => track.Track.Insert(after + 1, placed));
			return;
		}
		Editing.Edit(tracks, $"{step} of {track.Name}", steps, () => track.Track.Insert(after + 1, placed));
	}

	// Moves points in one edit, carrying along the variants joined at them
	public void MovePoints(OpenTrack track, IReadOnlyList<(int Index, double Latitude, double Longitude)> moves)
	{
		if (moves.Count == 0) return;

		var step = moves.Count == 1 ? $"Moved point {moves[0].Index}" : $"Moved {moves.Count} points";
		// The moves are tried on a copy so Carried can read the track as it will be, while the
		// live track changes only inside the edit.
		var after = track.Track.Clone();
		foreach (var (index, latitude, longitude) in moves) after.Move(index, latitude, longitude);

		// Moving renumbers nothing, so each spine index maps to itself.
		var carried = Carried(track, after, i => i);
		var steps = new Dictionary<OpenTrack, string> { [track] = step };
		foreach (var (other, _, follows) in carried)
			steps[other] = follows.Length != 0 ? $"Followed {track.Name}'s junction" : $"Renumbered the junction with {track.Name}";

		var tracks = new List<OpenTrack> { track };
		tracks.AddRange(carried.Select(c => c.Other));
		Editing.Edit(tracks, $"{step} of {track.Name}", steps, () =>
		{
			foreach (var (index, latitude, longitude) in moves)
			{
				track.Track.Move(index, latitude, longitude);
				// The elevation is taken again at the new position.
				elevationCommands.Reground(track.Track, index);
			}
			foreach (var (other, mark, follows) in carried)
			{
				foreach (var (index, latitude, longitude) in follows)
				{
					other.Track.Move(index, latitude, longitude);
					elevationCommands.Reground(other.Track, index);
				}
				other.Track.Variant = mark;
			}
		});
	}

	// The variants whose junctions with `spine` change once it reads as `after`:
	// their new marks, and the moves that keep their ends on the spine
	internal static List<(OpenTrack Other, VariantMark Mark, (int Index, double Latitude, double Longitude)[] Follows)> Carried(
		OpenTrack spine, Track after, Func<int, int> placed)
	{
		var carried = new List<(OpenTrack Other, VariantMark Mark, (int Index, double Latitude, double Longitude)[] Follows)>();
		foreach (var other in spine.Variants)
		{
			if (other.Resolved is not { } resolved || other.Track.Variant is not { } mark || other.Track.Count == 0) continue;

			var marks = mark.Junctions.ToList();
			var follows = new List<(int Index, double Latitude, double Longitude)>();
			foreach (var junction in new[] { resolved.Start, resolved.End })
			{
				if (junction is not { IsAttached: true } here || here.SpineIndex is not { } spineIndex) continue;

				var at = placed(spineIndex);
				var moved = Outing.MarkAt(after, at, here.Mark.End);
				// A junction whose mark did not change needs neither a new mark nor a move.
				if (moved == here.Mark) continue;

				marks[marks.IndexOf(here.Mark)] = moved;
				// Where the spine point already sits at the mark's coordinates, only the mark is
				// renumbered and the variant's end stays put.
				if (after[at].Latitude.Equals(here.Mark.Latitude) && after[at].Longitude.Equals(here.Mark.Longitude)) continue;

				// The variant touches the spine with its first point or its last, depending on
				// which end the mark names.
				var end = here.Mark.End == JunctionEnd.Start ? 0 : other.Track.Count - 1;
				follows.Add((end, after[at].Latitude, after[at].Longitude));
			}
			// Only variants with at least one changed mark are carried.
			if (!marks.SequenceEqual(mark.Junctions))
				carried.Add((other, new VariantMark(marks), follows.ToArray()));
		}
		return carried;
	}

	public void InsertAtSegment(OpenTrack track, int from, double latitude, double longitude)
	{
		var count = track.Track.Count;
		InsertBetween(track, from, latitude, longitude, false);
		if (track.Track.Count > count) Shell.Caret = from + 1;
	}
}

// --- ruling on the glass ------------------------
public enum SoloHitKind { Empty, Point, Line }
public enum SoloAct { None, DragPoint, DragLine, Freehand, Draw, Caret, OnLine }
public enum SoloDrawn { Nothing, Point, Route }

public readonly record struct SoloHit(SoloHitKind Kind, int Index = -1, int[]? Here = null)
{
	public static SoloHit Empty => new(SoloHitKind.Empty);
}
public readonly record struct SoloDecision(SoloAct Act, int Index = -1, SoloDrawn TakeBack = SoloDrawn.Nothing);
