using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Shell.ViewModels;

using static ShellViewModel;

/// <summary>The edits a track's selection means, and the move of a hand-made waypoint.</summary>
/// <remarks>Cut drops the run, copy takes it, paste puts the clipboard in front of the run's start, trim keeps it, insert threads a point between its two ends, reverse turns it about.</remarks>
public sealed class SelectionCommands(CommandKit kit, SoloCommands solo, Action selectionMoved) : CommandPart(kit)
{
    private readonly SoloCommands _solo = solo;
    private readonly Action _selectionMoved = selectionMoved;

    /// <summary>Stretch each selection to its track's start or end.</summary>
    /// <param name="end"><c>true</c> to the track's end, <c>false</c> to its start.</param>
    public void SelectTo(bool end)
    {
        List<OpenTrack> targets = Selected;
        if (targets.Count == 0)
        {
            Log($"select to the {(end ? "end" : "start")}: nothing is selected.");
            return;
        }
        foreach (OpenTrack open in targets)
        {
            // Clamped first, so a selection left over from a longer track cannot reach past its
            // end.
            Selection current = open.Selection.ClampedTo(open.Track);
            // A selection of 5-8 on a 20-point track becomes 5-19 toward the end and 0-8 toward
            // the start.
            open.Selection = end ? Selection.Between(current.Start, open.Track.Count - 1) : Selection.Between(0, current.End);
        }
        // Raised once, after every track has moved.
        _selectionMoved();
    }
    /// <summary>The active segment's selection, validated.</summary>
    /// <remarks>a selection isn't a segment unless it picks out exactly two points; that's the gate insert goes through.</remarks>
    internal (OpenTrack Open, int First, string? Why) OnSegment(string verb)
    {
        (OpenTrack? open, string why) = OnOneRun(verb);
        if (open is null)
        {
            // Open is null whenever Why is set; callers test Open before using First.
            return (null!, 0, why);
        }
        Selection selection = open.Selection.ClampedTo(open.Track);
        // First is the selection's start; InsertPoint reads First and First + 1.
        return selection.Count == 2 ? (open, selection.Start, null) : (null!, 0, Strings["Refusal.NotASegment"]);
    }

    /// <summary>Copy the active selection to the clipboard.</summary>
    public void Copy()
    {
        (OpenTrack? open, string why) = OnOneRun("Verb.Copying");
        if (open is null)
        { 
            Log($"copy: {why}."); 
            return; 
        }
        // The clipboard is replaced, not added to.
        Shell.Clipboard = open.Track.Copy(open.Selection.ClampedTo(open.Track));
        Log($"copied {Shell.Clipboard.Length} {(Shell.Clipboard.Length == 1 ? "point" : "points")} from {open.Name}.");
    }

    /// <summary>Cut the active selection out of the track, to the clipboard and to the history both.</summary>
    /// <remarks>the cut points go to the clipboard when the edit applies.</remarks>
    public void Cut()
    {
        (OpenTrack? open, string why) = OnOneRun("Verb.Cutting");
        if (open is null) 
        { 
            Log($"cut: {why}."); 
            return; 
        }
        Selection selection = open.Selection.ClampedTo(open.Track);
        string detail = $"Cut {selection.Count} {(selection.Count == 1 ? "point" : "points")} " + $"at {selection.Start}-{selection.End}";
        // The cut indices are detached with the edit, and the clipboard is filled only when the
        // edit runs.
        DetachingThen([open], [(open, selection.Indices)], detail + " from " + open.Name, new Dictionary<OpenTrack, string> { [open] = detail }, () => Shell.Clipboard = open.Track.Cut(selection));
    }

    /// <summary>Put the clipboard in front of the active selection's first point.</summary>
    /// <remarks>always a new edit, taken from the clipboard as it is when the paste is made.</remarks>
    public void Paste()
    {
        // The clipboard is checked before the selection, in the same order as the paste row's
        // refusal.
        if (Shell.Clipboard.Length == 0) 
        { 
            Log("paste: nothing has been cut or copied yet."); 
            return; 
        }
        (OpenTrack? open, string why) = OnOneRun("Verb.PastingInto");
        if (open is null) 
        { 
            Log($"paste: {why} - paste needs a point to go in front of."); 
            return; 
        }
        int at = open.Selection.ClampedTo(open.Track).Start;
        string detail = $"Pasted {Shell.Clipboard.Length} {(Shell.Clipboard.Length == 1 ? "point" : "points")} at {at}";
        // The points are copied into an array now, so a later cut or copy cannot change what this
        // edit pastes.
        TrackPoint[] points = [.. Shell.Clipboard];
        Edit([open], detail + " into " + open.Name, new Dictionary<OpenTrack, string> { [open] = detail }, () => open.Track.Paste(at, points));
    }

    /// <summary>Keep only the active selection, dropping every other point of the track.</summary>
    public void Trim()
    {
        (OpenTrack? open, string why) = OnOneRun("Verb.TrimmingTo");
        if (open is null) 
        { 
            Log($"trim: {why}."); 
            return; 
        }
        Selection selection = open.Selection.ClampedTo(open.Track);
        int dropped = open.Track.Count - selection.Count;
        // Nothing outside the selection means there is nothing to drop, and no edit is made.
        if (dropped == 0)
            { Log("trim: the selection is the whole track already."); 
                return; 
            }
        string detail = $"Trimmed to {selection.Start}-{selection.End}, dropping {dropped} {(dropped == 1 ? "point" : "points")}";
        // The detached indices are every index outside the selection.
        DetachingThen([open], [(open, Enumerable.Range(0, open.Track.Count).Where(i => !selection.Contains(i)))], detail + " of " + open.Name, new Dictionary<OpenTrack, string> { [open] = detail }, () => open.Track.Trim(selection));
    }

    /// <summary>Put a new point halfway along the selected segment.</summary>
    public void InsertPoint()
    {
        (OpenTrack? open, int first, string? why) = OnSegment("Verb.InsertingInto");
        if (open is null)
            { Log($"insert: {why}."); 
                return; 
            }
        TrackPoint firstPoint = open.Track[first];
        TrackPoint second = open.Track[first + 1];
        // The new point is the plain mean of the two ends: (10, 20) and (12, 24) give (11, 22).
        _solo.InsertBetween(open, first, (firstPoint.Latitude + second.Latitude) / 2, (firstPoint.Longitude + second.Longitude) / 2, askAboutHistory: true);
    }

    /// <summary>Turn the active selection about, end for end.</summary>
    /// <remarks>tracks joined to this one at a point the reversal renumbers are carried along in the same edit.</remarks>
    public void ReverseSelection()
    {
        (OpenTrack? open, string why) = OnOneRun("Verb.Reversing");
        if (open is null) 
        { 
            Log($"reverse: {why}."); 
            return; 
        }
        Selection selection = open.Selection.ClampedTo(open.Track);
        string detail = $"Reversed {selection.Start}-{selection.End}";
        int lo = selection.Start, hi = selection.End;
        // the shape it would leave, worked out before anything happens, so the joined tracks can be carried along.
        Track worked = open.Track.Clone();
        worked.Reverse(selection);
        // Indices inside lo-hi are mirrored, lo + hi - i: with lo 3 and hi 7, 3 and 7 swap, 4 and
        // 6 swap, 5 stays; indices outside keep their number.
        List<(OpenTrack Open, VariantMark Then, (int Index, double Latitude, double Longitude)[] Lost)> carried = SoloCommands.Carried(open, worked, i => i >= lo && i <= hi ? lo + hi - i : i);
        Dictionary<OpenTrack, string> details = new() { [open] = detail };
        foreach ((OpenTrack other, _, _) in carried)
        {
            details[other] = "Renumbered the junction with " + open.Name;
        }
        List<OpenTrack> files = [open, .. carried.Select(c => c.Open)];
        IEnumerable<(OpenTrack, IEnumerable<int>)> detached = open.Resolved is not null ? [(open, selection.Indices)] : [];
        DetachingThen(files, detached, detail + " of " + open.Name, details, () =>
        {
            open.Track.Reverse(selection);
            foreach ((OpenTrack other, VariantMark then, _) in carried)
            {
                // The carried tracks take their new variant inside the same edit, so undo brings
                // them back with the reversal.
                other.Track.Variant = then;
            }
        });
    }

    /// <summary>Move a waypoint, from the map's drag event.</summary>
    public void MoveWaypoint(WaypointRow row, double latitude, double longitude) => Waypoints.Move(row, latitude, longitude);

    /// <summary>Delete the selected waypoint, or the selection of every actionable track.</summary>
    public void Delete()
    {
        // in Solo a right click or the eraser removes a point; this refuses.
        if (Shell.Solo is not null) 
        { 
            Log($"delete: {Strings["Refusal.NotInSolo"]}; in Solo a right click or the eraser removes a point."); 
            return; 
        }
        // A selected waypoint wins over any track selection; only it is deleted.
        if (Shell.SelectedWaypoint is { } waypoint)
        {
            if (waypoint.File.Locked) 
            { 
                Log($"delete: {waypoint.File.Name} is locked - the lock in the workspace gutter opens it."); 
                return; 
            }
            Waypoints.Delete(waypoint);
            return;
        }
        List<OpenTrack> acting = Actionable;
        if (acting.Count == 0)
        {
            Log(Shell.Open.Any(o => !o.Locked) ? "delete: nothing selected on an unlocked track." : "delete: every track is locked - the lock in the workspace gutter opens one.");
            return;
        }
        Dictionary<OpenTrack, string> details = acting.ToDictionary(o => o, o => $"Deleted {DeleteSelectionText(o.Selection.ClampedTo(o.Track))}");
        string detail = acting.Count == 1 ? details[acting[0]] : "Deleted " + string.Join(", ", acting.Select(o => $"{DeleteSelectionText(o.Selection.ClampedTo(o.Track))} in {o.Name}"));
        // one edit apiece, undone and redone together.
        Dictionary<OpenTrack, Selection> taken = acting.ToDictionary(o => o, o => o.Selection.ClampedTo(o.Track));
        DetachingThen(acting, acting.Select(o => (o, taken[o].Indices)), detail, details, () =>
        {
            foreach (OpenTrack o in acting)
            {
                o.Track.Delete(taken[o]);
            }
        });
    }

    /// <summary>A selection in words: <c>point 12</c>, <c>points 12-14</c>, or its runs listed with commas and a final "and".</summary>
    internal static string DeleteSelectionText(Selection selection)
    {
        List<string> runs = [.. selection.Runs.Select(r => r.Count == 1 ? $"{r.Start}" : $"{r.Start}-{r.End}")];
        string points = selection.Count == 1 ? "point" : "points";
        // Runs 3, 5-7 and 9 read "points 3, 5-7 and 9"; a one-point selection reads "point 12".
        return runs.Count == 1 ? $"{points} {runs[0]}" : $"{points} {string.Join(", ", runs.Slice(0, runs.Count - 1))} and {runs[^1]}";
    }
}
