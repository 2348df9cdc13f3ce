using System.IO;
using System.Linq;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The tracks themselves - duplicating, closing, the new and the saved as a new one, splitting,
/// joining and reversing - under the selection and the variants. A part of <see cref="CommandKit"/>; the
/// algorithms read and rewrite the tracks without owning them.
/// </summary>
public sealed class TrackCommands(CommandKit kit, SoloCommands solo, ElevationCommands elevation) : CommandPart(kit)
{
    SoloCommands soloCommands = solo;

    ElevationCommands elevationCommands = elevation;

    /// <summary>
    /// Duplicates every distinct selected file as a copy and opens it. A compound is copied as a single file.
    /// </summary>
    public void DuplicateTracks()
    {
        // Paths compare ignoring case, so two rows of one compound file, or one path spelled in
        // two cases, make a single copy. ToList fixes the paths before any copy is opened.
        foreach (var path in Shell.Picked.Select(o => o.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            try
            {
                // FreeName supplies a name not yet in use; File.Copy without its overwrite flag
                // throws on an existing target, so no file is replaced.
                var copy = LibraryFiles.FreeName(path);
                File.Copy(path, copy);
                Log($"duplicated {Path.GetFileName(path)} as {Path.GetFileName(copy)}.");
                Rescanned();
                Open(copy);
            }
            catch (Exception ex)
            {
                // A failure is logged for its own file and the loop goes on with the next path.
                Log("! duplicating " + Path.GetFileNameWithoutExtension(path) + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The one track there is to cut at a point - or why there is not one.
    /// </summary>
    internal (OpenTrack? track, string? refusal) OnAnInnerPoint()
    {
        var acting = Actionable;
        // With nothing acted on, the refusal tells apart a workspace with some unlocked track from
        // one where every open track is locked.
        if (acting.Count == 0)
            return (null, Shell.Open.Any(o => !o.Locked) ? Strings["Refusal.NothingSelected"] : Strings["Refusal.EveryTrackLocked"]);
        if (acting.Count > 1)
            return (null, Strings.Format("Refusal.AcrossTracks", acting.Count, Strings["Verb.Splitting"]));
        var track = acting[0];
        var selection = track.Selection.ClampedTo(track.Track);
        if (selection.Count != 1)
            return (null, Strings["Refusal.SplitWantsOnePoint"]);
        int at = selection.Start;
        // The first and last points are refused. With 10 points, at must fall between 1 and 8: at
        // 0 the head would keep nothing, and at 9 the tail would be a single point.
        if (at <= 0 || at >= track.Track.Count - 1)
            return (null, Strings["Refusal.SplitWantsAnInnerPoint"]);
        return (track, null);
    }

    /// <summary>
    /// Makes a new empty track and opens it for editing. <paramref name="at"/> puts its first point where
    /// the map was last seen through, landing on the terrain wherever a height is to be had - without it
    /// the first point is for later.
    /// </summary>
    public async void NewTrack((double X, double Y)? at)
    {
        try
        {
            // This is async void, so no caller can await it or see its exceptions; every failure
            // has to be caught and logged here.
            var path = await Shell.PickNewTrackPath();
            if (path == null)
                return;
            var made = WriteNewTrack(path, at);
            if (made == null)
                return;
            Rescanned();
            var onto = Open(made);
            if (onto != null)
                soloCommands.EnterSolo(onto, at == null ? null : 0);
        }
        catch (Exception ex)
        {
            Log("! new track: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes a little empty track holding at most a first point. Returns its path, or null when no library
    /// is open, the path lies outside it, there is one already where it would go or writing failed; nothing
    /// on the disk is ever over-written.
    /// </summary>
    public string? WriteNewTrack(string path, (double X, double Y)? first)
    {
        var store = Shell.Store;
        if (store == null)
        {
            Log("new track: no library is open.");
            return null;
        }
        var full = Path.GetFullPath(path);
        // "route" becomes "route.gpx"; the test ignores case, so "Route.GPX" is kept as it is.
        if (!full.EndsWith(".gpx", StringComparison.OrdinalIgnoreCase))
            full += ".gpx";
        // The root's trailing separators are trimmed and exactly one is added back, so a root
        // given with or without its slash compares the same, and "C:\lib" does not admit
        // "C:\library\a.gpx".
        if (!full.StartsWith(Path.GetFullPath(store.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            Log("new track: " + full + " is outside the library, where it could not be opened.");
            return null;
        }
        // Tested after the extension is added, so this is the name that would actually be written.
        if (File.Exists(full))
        {
            Log("new track: " + Path.GetFileName(full) + " already exists - nothing was written over it.");
            return null;
        }
        try
        {
            // Without a place the track is written with no points; with one, its height comes from
            // the elevation commands at the same X and Y.
            IReadOnlyList<TrackPoint> points = first == null
                ? []
                : [new TrackPoint(first.Value.X, first.Value.Y, elevationCommands.HeightAt(first.Value.X, first.Value.Y))];
            TrackFile.WriteNew(Shell.Mapper, full, points);
            Log("made " + Path.GetFileName(full) + ".");
            return full;
        }
        catch (Exception ex)
        {
            Log("! new track: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Closes the picked tracks in the workspace - never the library, nor any file - and, for the ones with
    /// unsaved changes, first offers Save, Close, or keep open. A picked track takes its whole family with
    /// it. Closing a compound also closes its own waypoints. Nothing is written off the disk either way.
    /// </summary>
    public void CloseTracks()
    {
        // A track with no library open or no family closes only its own path. Full paths are
        // compared ignoring case, so relative and differently cased spellings of one file match.
        var families = Shell.Picked
            .SelectMany(o => Shell.Store?.FamilyOf(o.Path) is { Count: > 0 } family
                ? family.Select(f => f.Path)
                : [o.Path])
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var closing = Shell.Open.Where(o => families.Contains(Path.GetFullPath(o.Path))).ToList();
        if (closing.Count == 0)
        {
            Log("close: nothing is picked in the workspace.");
            return;
        }
        // Rows of one compound share their document, so Distinct names each unsaved file once in
        // the question.
        var unsaved = closing.Select(o => o.File).Distinct().Where(f => f.Dirty).ToList();
        if (unsaved.Count == 0)
        {
            Close(closing);
            return;
        }
        Ask(
            Strings.Format("Question.CloseUnsaved", string.Join(", ", unsaved.Select(f => Path.GetFileName(f.Path)))),
            (Strings["Answer.SaveThenClose"], () =>
            {
                Editing.Save(closing);
                // Save can write some files and fail on others; if any file named in the question
                // is still dirty, nothing closes, so no unsaved edit is lost with its row.
                if (unsaved.Any(f => f.Dirty))
                {
                    Log("close: not every file could be written, so nothing was closed.");
                    return;
                }
                Close(closing);
            }),
            (Strings["Answer.CloseWithoutSaving"], () => { Editing.SetAside(unsaved); Close(closing); }),
            (Strings["Answer.KeepItOpen"], () => Log("nothing was closed.")));
    }

    /// <summary>
    /// Drops the tracks from the workspace, the waypoints of any compound among them, and forgets what was
    /// done to them: the undo history cannot hold an edit made to a track that is no longer there.
    /// </summary>
    internal void Close(List<OpenTrack> closing)
    {
        // Solo is cleared before the rows go, so it never points at a track no longer open.
        if (Shell.Solo is { } solo && closing.Contains(solo))
        {
            Shell.Solo = null;
            soloCommands.Forget();
        }
        foreach (var track in closing)
            Shell.Open.Remove(track);
        foreach (var compound in closing.Where(o => o.IsCompound))
            if (Waypoints.Already(compound.Path) is { } beside)
                Waypoints.Close(beside);
        // What a join emptied is still owed to the next save, unless an unsaved edit was just closed without it.
        Editing.Reset(historyOnly: !closing.Any(o => o.File.Dirty));
        Log("closed " + string.Join(", ", closing.Select(o => o.Name).Distinct()) + " - the undo history is cleared.");
    }

    /// <summary>
    /// Asks to break a compound back into its spine and its variants. Offered for the compound picked in
    /// the library or the track picked in the workspace.
    /// </summary>
    internal void Separate(bool fromWorkspace)
    {
        // From the workspace exactly one picked row is needed; from the library exactly one picked
        // entry, and it must be a compound.
        string? path = fromWorkspace
            ? Shell.Picked.Count == 1 ? Shell.Picked[0].Path : null
            : LibraryPicked() is { Count: 1 } picked && picked[0]?.File is { IsCompound: true } compound
                ? compound.Path
                : null;
        if (path == null)
            return;
        try
        {
            // A file already open is separated from the document in memory, with its edits; one
            // not open is loaded from disk.
            var document = Shell.Open.FirstOrDefault(o => Paths.Same(o.Path, path))?.File
                ?? new OpenDocument(path, GpxDocument.Load(path));
            Editing.AskToSeparate(document);
        }
        catch (Exception ex)
        {
            Log("! separating " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A compound was taken apart: its tracks open from their own files in place of its rows, since
    /// an edit is made there now, and the library shows the folder they went to.
    /// </summary>
    public void Separated(OpenDocument file, CompoundFile.Separated separated)
    {
        // The compound's own rows close first, so its tracks can then open from their new files
        // without the old rows beside them.
        if (Shell.Open.Where(o => o.File == file).ToList() is { Count: > 0 } rows)
            Close(rows);
        Rescanned();
        foreach (var track in separated.Tracks)
            Open(track);
        if (separated.Waypoints is { } waypoints)
            Waypoints.OpenFile(waypoints, false);
    }

    /// <summary>
    /// Saves the selected range of the picked track as a new file named after it with "_part", without
    /// cutting anything out of it - beside it, or in its family's home when it belongs to one.
    /// </summary>
    public void SaveAsNewTrack()
    {
        var (track, refusal) = OnARange("Verb.SavingAsTrack");
        if (track == null)
        {
            Log("save as a new track: " + refusal + ".");
            return;
        }
        var selection = track.Selection.ClampedTo(track.Track);
        string stem = Path.GetFileNameWithoutExtension(track.Path);
        try
        {
            // A track with no family is written beside itself (home null); a spine or a variant
            // writes into the spine's home.
            string written = TrackFile.Write(Shell.Mapper, track.Path, stem + "_part",
                track.Track.Copy(selection), home: track.FamilySpine == null && track.Variants.Count == 0
                    ? null : CommandPart.HomeOf(track.FamilySpine ?? track));
            Log($"saved {selection.Count} points as {Path.GetFileName(written)}.");
            Written(written);
        }
        catch (Exception ex)
        {
            Log("! save as a new track: " + ex.Message);
        }
    }

    /// <summary>
    /// Splits the picked track at the selected point into two tracks: the head keeps the points up to it,
    /// a new file gets the point and everything after it. A variant whose junctions all fall on the tail
    /// goes with it; a variant that straddles the point cannot belong to either part, so it is asked where
    /// it goes. An undo deletes the file the split wrote.
    /// </summary>
    public void Split()
    {
        var (track, refusal) = OnAnInnerPoint();
        if (track == null)
        {
            Log("split: " + refusal + ".");
            return;
        }
        int at = track.Selection.ClampedTo(track.Track).Start;
        var sides = track.Variants.Select(v => (v, side: SideOf(v, at))).ToList();
        var following = sides.Where(s => s.side > 0).Select(s => s.v).ToList();
        var straddling = sides.Where(s => s.side == 0).Select(s => s.v).ToList();
        if (straddling.Count == 0)
        {
            SplitAt(track, at, following, []);
            return;
        }
        string stem = Path.GetFileNameWithoutExtension(track.Path);
        // The answers name the file the tail would go to, so the choice reads as which side keeps
        // the straddling variants.
        string newName = TrackFile.Free(CommandPart.HomeOf(track), stem + "_split");
        // The second answer adds the straddling variants to those moving with the tail; they stay
        // in the straddling list as well, so their marks are rebased in tail terms.
        Ask(
            Strings.Format("Question.SplitStraddles", string.Join(", ", straddling.Select(v => v.Name))),
            (Strings.Format("Answer.KeepOn", stem, newName), () => SplitAt(track, at, following, straddling)),
            (Strings.Format("Answer.KeepOn", newName, stem), () =>
                SplitAt(track, at, [..following, ..straddling], straddling)),
            (Strings["Answer.Cancel"], () => Log("nothing changed.")));
    }

    /// <summary>
    /// On which side of the split point a variant sits, judged by where its junctions fall: -1 the head, 0
    /// it straddles the point, 1 the tail. A detached variant sits nowhere - it is the head's, loose.
    /// </summary>
    internal static int SideOf(OpenTrack variant, int at)
    {
        // Only attached ends count. With junctions at 3 and 7: at 5 it straddles (0), at 3 it goes
        // with the tail (1), at 7 it stays on the head (-1). A junction on the split point itself
        // therefore counts for either side.
        var ends = new[] { variant.Resolved?.Start, variant.Resolved?.End }
            .Where(j => j is { IsAttached: true }).Select(j => j!.Value.SpineIndex!.Value).ToList();
        if (ends.Count == 0 || ends.Max() <= at)
            return -1;
        return ends.Min() >= at ? 1 : 0;
    }

    /// <summary>
    /// The variant's marks rewritten against a half of the track: <paramref name="tail"/> is the points on
    /// and after the split (a fresh file, so its own indices), the head is the track itself (same
    /// instance). A junction that moves with the tail is named again in tail terms.
    /// </summary>
    internal static VariantMark Rebased(OpenTrack variant, int at, Track tail, bool onTail)
    {
        // Detached junctions are kept as they are. Attached ones on the chosen half are kept,
        // renumbered for the tail (index 7 split at 5 becomes 2); those on the other half are
        // dropped.
        var kept = new List<JunctionMark>();
        foreach (var mark in variant.Track.Variant!.Junctions)
        {
            var end = new[] { variant.Resolved?.Start, variant.Resolved?.End }
                .FirstOrDefault(j => j is { } junction && junction.Mark == mark);
            if (end is not { IsAttached: true, SpineIndex: { } index })
            {
                kept.Add(mark);
            }
            else if (onTail && index >= at)
            {
                kept.Add(Outing.MarkAt(tail, index - at, mark.End));
            }
            else if (!onTail && index <= at)
            {
                kept.Add(mark);
            }
        }
        return new VariantMark(kept);
    }

    /// <summary>
    /// Cuts the track at a point, moves the points from it on to a file of their own, and puts both into
    /// one undoable step: the head's file keeps the beginning, a new one gets the rest - the variants
    /// named in <paramref name="moving"/> move into a folder of its name and keep their own points - and
    /// what straddled the point stays on the head unless it was chosen to go with the tail.
    /// </summary>
    internal void SplitAt(OpenTrack track, int at, List<OpenTrack> moving, List<OpenTrack> straddling)
    {
        string stem = Path.GetFileNameWithoutExtension(track.Path);
        // The tail's points are copied before Apply runs, since Apply trims the track they come
        // from.
        var points = track.Track.Points.Skip(at).ToList();
        var tail = new Track(null, points);
        string label = $"Split at {at}";
        // The tail's file and the row opened for it are known once the split is applied; the undo deletes
        // that file - with the folder when the split made one for the variants.
        string? written = null;
        OpenTrack? row = null;
        // When the track being split is itself a variant, the tail keeps its End junctions and the
        // head its Start ones, so each piece stays tied at its outer end.
        VariantMark? tailMark = MarkKeeping(JunctionEnd.End), headMark = MarkKeeping(JunctionEnd.Start);
        // The variants the split decides one way or the other have the half that stays marked over again.
        var rebased = moving.Concat(straddling).Distinct()
            .Select(v => (v, mark: Rebased(v, at, tail, moving.Contains(v)))).ToList();
        var describes = new Dictionary<OpenTrack, string> { [track] = label };
        foreach (var (v, _) in rebased)
            describes[v] = moving.Contains(v) ? "Follows the split of " + track.Name : "Detached from the split of " + track.Name;
        List<OpenTrack> touched = [track, .. rebased.Select(r => r.Item1)];
        Edit(touched, label + " of " + track.Name, describes, Apply, Undo);
        return;

        void Apply()
        {
            try
            {
                string beside = CommandPart.HomeOf(track);
                // A free name in the home, so a tail never writes over a file already there.
                string tailName = TrackFile.Free(beside, stem + "_split");
                // A folder named after the tail is made only when variants go with it; otherwise
                // the tail sits beside the head.
                string home = moving.Count > 0 ? Directory.CreateDirectory(Path.Combine(beside, tailName)).FullName : beside;
                written = TrackFile.Write(Shell.Mapper, track.Path, tailName, points, tailMark, home: home);
                // Trimmed only after the tail is written, so a failed write throws before the head
                // loses any points.
                track.Track.Trim(Selection.Between(0, at));
                if (headMark != null)
                    track.Track.Variant = headMark;
                foreach (var (variant, mark) in rebased)
                    variant.Track.Variant = mark;
                foreach (var variant in moving)
                    MoveFile(variant, Path.Combine(home, Path.GetFileName(variant.Path)));
                Log($"split {stem} at point {at}: {points.Count} points into {Path.GetFileName(written)}" +
                    (moving.Count > 0 ? ", with " + string.Join(", ", moving.Select(v => v.Name)) + "." : "."));
                row = Written(written);
            }
            catch (Exception ex)
            {
                Log("! split: " + ex.Message);
            }
        }

        void Undo()
        {
            // The opened row's path is preferred, falling back to the written path when no row was
            // opened.
            string? now = row?.Path ?? written;
            // Apply wrote nothing, so there is no file to delete.
            if (now == null)
                return;
            try
            {
                // The variants move back beside the head before the tail's file is deleted, so the
                // folder they were in can empty.
                foreach (var variant in moving)
                    MoveFile(variant, Path.Combine(Path.GetDirectoryName(track.Path)!, Path.GetFileName(variant.Path)));
                foreach (var open in Shell.Open.Where(o => Paths.Same(o.Path, now)).ToList())
                    Shell.Open.Remove(open);
                File.Delete(now);
                string folder = Path.GetDirectoryName(now)!;
                // The folder goes only when empty, so anything else put in it survives the undo.
                if (moving.Count > 0 && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
                Log($"deleted {Path.GetFileName(now)} - the split is undone.");
            }
            catch (Exception ex)
            {
                Log("! undoing the split: " + ex.Message);
            }
            // Cleared so a second undo finds nothing to delete; a redo sets them again.
            written = null;
            row = null;
            Rescanned();
        }

        VariantMark? MarkKeeping(JunctionEnd end)
        {
            var mark = track.Track.Variant;
            if (mark == null)
                return null;
            var kept = new List<JunctionMark>();
            kept.AddRange(mark.Junctions.Where(j => j.End == end));
            return new VariantMark(kept);
        }
    }

    /// <summary>
    /// Joins the two picked tracks into one, asking which of them runs onto which. Refused while a variant
    /// is picked.
    /// </summary>
    public void JoinTracks()
    {
        // Exactly two picked tracks; any other count does nothing.
        if (Shell.Picked is not [var first, var second])
            return;
        if (Shell.Picked.Any(o => o.FamilySpine != null))
        {
            Log("join: a variant is picked - detach it first.");
            return;
        }
        // Both orders are offered, each named by which track runs onto which, with a cancel that
        // changes nothing.
        Ask(
            Strings["Question.JoinWhichWay"],
            [.. new[] { (first, second), (first: second, second: first) }.
                Select(way => ((string Label, Action Do))
                    (Strings.Format("Answer.JoinOnto", way.first.Name, way.second.Name), () => JoinInto(way.first, way.second))),
            (Strings["Answer.CancelTheEdit"], () => { })]);
    }

    /// <summary>
    /// Joins the tail onto the head. Where the tail brings variants and the head has none, the family they
    /// become is asked for first.
    /// </summary>
    internal void JoinInto(OpenTrack head, OpenTrack tail)
    {
        // The family question is asked only when the tail brings variants and the head has none to
        // give them a home.
        if (tail.Variants.Count == 0 || head.Variants.Count > 0)
        {
            Join(head, tail);
            return;
        }
        InFamily(head, (family, name) => Join(head, tail, family, name));
    }

    /// <summary>
    /// Runs the tail on after the head's last point, drops the tail from the workspace and empties its
    /// file, all in one undoable step. The tail's variants move to the head's folder - first moved into
    /// <paramref name="family"/> as <paramref name="name"/> when one is given - and their junctions follow
    /// the points they were tied to.
    /// </summary>
    internal void Join(OpenTrack head, OpenTrack tail, string? family = null, string? name = null)
    {
        // The gap between the two ends is 0 when either track is empty; it is logged rounded to
        // whole metres.
        double jump = head.Track.Count <= 0 || tail.Track.Count <= 0 ? 0.0
            : Geo.Distance(head.Track[head.Track.Count - 1], tail.Track[0]);
        string describe = "Joined " + tail.Name + " onto " + head.Name;
        Action restore = () => { };
        // The tail's row position is remembered so the undo puts it back where it was.
        int row = Shell.Open.IndexOf(tail);
        var variants = tail.Variants.ToList();
        // Where each variant's attached junctions sit on the tail, to be tied at the same points of the head.
        var on = variants.ToDictionary(v => v,
            v => new[] { v.Resolved?.Start, v.Resolved?.End }
                .Where(j => j is { IsAttached: true })
                .ToDictionary(j => j!.Value.Mark, j => j!.Value.SpineIndex!.Value));
        // The names on file, remembered before the move rewrites them: an undo puts them back.
        var were = variants.Select(v => (v, path: v.Path, name: v.Name)).ToList();
        // Paths and names as they were before any move; the undo returns each file and name to
        // them.
        string tailWas = tail.Path, headWasName = head.Name, headWas = head.Path;
        // Only a folder this join creates is removed on undo, and only when it is empty.
        bool made = family != null && !Directory.Exists(family);
        var describes = new Dictionary<OpenTrack, string> { [head] = describe, [tail] = "Joined onto " + head.Name };
        foreach (var v in variants)
            describes[v] = "Joined the family of " + head.Name;
        Edit([head, tail, .. variants], describe, describes,
            () =>
            {
                // The head's count before the join is the offset: a tail junction at 4 after a
                // 120-point head is tied at 124.
                int offset = head.Track.Count;
                head.Track.Join(tail.Track);
                // The removal hands back its own undo, which is the first thing the undo calls.
                restore = GpxTrackMapper.Remove(tail.Mapped!);
                tail.Track.ReplaceAll([]);
                Shell.Open.Remove(tail);
                // The tail's file is recorded as emptied, so the next save still owes it; the undo
                // takes it off the list.
                Editing.Emptied.Add(tail.File);
                Log($"joined {tail.Name} onto {head.Name}: {jump:F0} m between the two ends.");
                if (variants.Count == 0)
                    return;
                try
                {
                    if (family != null)
                    {
                        Directory.CreateDirectory(family);
                        string fileName = Path.Combine(family, name + Path.GetExtension(head.Path));
                        if (!Paths.Same(head.Path, fileName))
                        {
                            MoveFile(head, fileName);
                            head.Name = name!;
                        }
                    }
                    string folder = Path.GetDirectoryName(Path.GetFullPath(head.Path))!;
                    foreach (var variant in variants)
                    {
                        // What was tied inside the tail is tied at the same spot inside the head it stands in now.
                        var kept = new List<JunctionMark>();
                        kept.AddRange(variant.Track.Variant!.Junctions.Select(mark =>
                            on[variant].TryGetValue(mark, out int at) ? Outing.MarkAt(head.Track, offset + at, mark.End) : mark));
                        variant.Track.Variant = new VariantMark(kept);
                        // A free name in the head's folder, so a variant never lands on a file
                        // already there.
                        string variantName = TrackFile.Free(folder, Path.GetFileNameWithoutExtension(variant.Path));
                        MoveFile(variant, Path.Combine(folder, variantName + Path.GetExtension(variant.Path)));
                        variant.Name = variantName;
                    }
                    Dissolve(tail);
                    Log(string.Join(", ", variants.Select(v => v.Name)) + " joined the family of " + head.Name + ".");
                }
                catch (Exception ex)
                {
                    Log("! joining the family: " + ex.Message);
                }
                Rescanned();
            },
            () =>
            {
                restore();
                Editing.Emptied.Remove(tail.File);
                // Math.Min keeps the insert in range when rows have closed since the join.
                Shell.Open.Insert(Math.Min(row, Shell.Open.Count), tail);
                if (variants.Count == 0)
                    return;
                try
                {
                    // The undo moves files back in the opposite order from the join: the tail,
                    // then the variants, then the head.
                    if (!Paths.Same(tail.Path, tailWas))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(tailWas)!);
                        MoveFile(tail, tailWas);
                    }
                    foreach (var (variant, path, wasName) in were)
                    {
                        MoveFile(variant, path);
                        variant.Name = wasName;
                    }
                    if (!Paths.Same(head.Path, headWas))
                    {
                        MoveFile(head, headWas);
                        head.Name = headWasName;
                    }
                    // Deleted only when this join made the folder and nothing is left in it.
                    if (made && Directory.Exists(family)
                        && !Directory.EnumerateFileSystemEntries(family!).Any())
                    {
                        Directory.Delete(family!);
                    }
                }
                catch (Exception ex)
                {
                    Log("! undoing the join: " + ex.Message);
                }
                Rescanned();
            });
    }

    /// <summary>
    /// Reverses every picked track. Where a spine is picked, asked whether its variants are reversed with
    /// it too, or the spine only.
    /// </summary>
    public void ReverseTrack()
    {
        var picked = Shell.Picked.ToList();
        if (picked.Count == 0)
        {
            Log("reverse: no track is selected in the workspace.");
            return;
        }
        var spines = picked.Where(o => o.IsSpine).ToList();
        if (spines.Count == 0)
        {
            ReverseWhole(picked, []);
            return;
        }
        Ask(
            Strings.Format("Question.ReverseVariants", string.Join(", ", spines.Select(s => s.Name))),
            (Strings["Answer.ReverseVariantsToo"], () => ReverseWhole(picked, spines.SelectMany(s => s.Variants))),
            (Strings["Answer.SpineOnly"], () => ReverseWhole(picked, [])),
            (Strings["Answer.Cancel"], () => Log("nothing reversed.")));
    }

    /// <summary>
    /// Reverses the picked tracks whole, along with <paramref name="also"/>, in one step: the marks of a
    /// reversed variant swap their ends, and the junctions of a reversed spine's variants follow its
    /// renumbered points.
    /// </summary>
    internal void ReverseWhole(List<OpenTrack> picked, IEnumerable<OpenTrack> also)
    {
        // Distinct, since a variant can be both picked and among the spines' variants.
        var reversing = picked.Concat(also).Distinct().ToList();
        var before = new Dictionary<OpenTrack, List<JunctionMark>>();
        foreach (var track in reversing)
        {
            // A reversed variant's marks swap their ends: what joined at Start now joins at End.
            if (track.Track.Variant is { } mark)
                before[track] = [.. mark.Junctions.Select(j => j with { End = j.End == JunctionEnd.Start ? JunctionEnd.End : JunctionEnd.Start })];
        }
        foreach (var spine in reversing.Where(o => o.IsSpine))
        {
            // The renumbering is read off a reversed copy; the spine itself is reversed only when the edit
            // is applied.
            var works = spine.Track.Clone();
            works.Reverse();
            foreach (var variant in spine.Variants)
            {
                if (variant.Resolved is not { } route || variant.Track.Variant is not { } mark)
                    continue;
                // A variant not itself reversed starts from its marks as they are; a reversed one
                // keeps the swapped list made above.
                if (!before.TryGetValue(variant, out var junctions))
                    before[variant] = junctions = [.. mark.Junctions];
                foreach (var end in new[] { route.Start, route.End })
                {
                    if (end is not { IsAttached: true, SpineIndex: { } index } j)
                        continue;
                    // Swapping ends with "with" keeps the list's order, so a junction's position
                    // in the mark is also its position in the rewritten list.
                    int at = mark.Junctions.ToList().IndexOf(j.Mark);
                    // The index is mirrored onto the reversed copy: on a 10-point spine, a
                    // junction at 2 is found again at 7.
                    junctions[at] = junctions[at] with { Pass = Outing.MarkAt(works, spine.Track.Count - 1 - index, j.Mark.End).Pass };
                }
            }
        }
        // Only marks that actually differ are written. Every key here has a Variant, since only
        // such tracks were added to before.
        var changed = before.Where(m => !m.Value.SequenceEqual(m.Key.Track.Variant!.Junctions))
            .ToDictionary(m => m.Key, m => new VariantMark(m.Value));
        // Every reversed track, and every other one whose marks change, counts as edited.
        List<OpenTrack> all = [.. reversing, .. changed.Keys.Where(k => !reversing.Contains(k))];
        string text = reversing.Count == 1 ? "Reversed the whole track " + reversing[0].Name : $"Reversed {reversing.Count} whole tracks";
        Edit(all, text, all.ToDictionary(o => o, o => reversing.Contains(o)
            ? "Reversed the whole track"
            : "Renumbered the junction with " + o.FamilySpine?.Name),
            () =>
            {
                foreach (var track in reversing)
                    track.Track.Reverse();
                foreach (var (track, mark) in changed)
                    track.Track.Variant = mark;
            });
    }
}
