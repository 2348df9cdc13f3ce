using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GpxTool.Core;
using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// What every part of the commands shares.
/// </summary>
public abstract class CommandPart
{
    protected readonly ShellViewModel Shell;
    protected readonly Action<string> Log;
    protected readonly LibraryViewModel LibraryModel;
    protected readonly EditingSession Editing;
    protected readonly WaypointsViewModel Waypoints;
    protected readonly WorkspaceViewModel WorkspaceModel;
    protected readonly Func<IReadOnlyList<LibraryNode>> LibraryPicked;
    protected readonly AskChannel Ask;

    protected CommandPart(CommandKit kit)
    {
        Kit = kit;
        Shell = kit.Shell;
        Log = kit.Log;
        LibraryModel = kit.Library;
        Editing = kit.Editing;
        Waypoints = kit.Waypoints;
        WorkspaceModel = kit.Workspace;
        LibraryPicked = kit.LibraryPicked;
        Ask = kit.Ask;
    }

    protected CommandKit Kit { get; }

    protected GpxTool.Providers.Strings.IStrings Strings => Shell.Strings;

    /// <summary>Rescans the library and opens what was written at `path`, telling the kit about it.</summary>
    protected OpenTrack? Written(string path)
    {
        // The rescan comes first, so the library already holds the new file when it is opened.
        LibraryModel.Rescan();

        var opened = WorkspaceModel.OpenFile(path, false);
        if (opened == null || opened.Count < 1)
        {
            return null;
        }

        var result = opened[0];

        // Let the kit's listener know what was written.
        Kit.Written?.Invoke(result);

        return result;
    }

    /// <summary>The first track opened from `path`, if any.</summary>
    protected OpenTrack? Open(string path) => WorkspaceModel.OpenFile(path, false).FirstOrDefault();

    /// <summary>What a basic command acts on: each open track with something to act on.</summary>
    protected List<OpenTrack> Actionable => Shell.Open
        .Where(o => !o.Locked && !o.Selection.ClampedTo(o.Track).IsEmpty)
        .ToList();

    /// <summary>What an inspection reads: each open track with a selection.</summary>
    protected List<OpenTrack> Selected => Shell.Open
        .Where(o => !o.Selection.ClampedTo(o.Track).IsEmpty)
        .ToList();

    /// <summary>What a command acts on, or the reason it cannot act at all.</summary>
    protected (OpenTrack? Track, string? Refusal) OnOneRun(string verb)
    {
        // A selected waypoint refuses every command before any track is looked at.
        if (Shell.SelectedWaypoint != null)
        {
            return (null, Strings["Refusal.PointsNotWaypoint"]);
        }

        var acting = Actionable;
        if (acting.Count == 0)
        {
            // With no track open, Any is false, so the refusal reads as every track being locked.
            return (null, Shell.Open.Any(o => !o.Locked) ? Strings["Refusal.NothingSelected"] : Strings["Refusal.EveryTrackLocked"]);
        }

        // A command acts on one track at a time.
        if (acting.Count > 1)
        {
            return (null, Strings.Format("Refusal.AcrossTracks", acting.Count, Strings[verb]));
        }

        var target = acting[0];
        var selection = target.Selection.ClampedTo(target.Track);
        // The clamp comes before this check, so a gap only counts if it lies inside the track.
        if (!selection.IsContiguous)
        {
            return (null, Strings.Format("Refusal.Gapped", selection.Runs.Count, Strings[verb]));
        }

        return (target, null);
    }

    /// <inheritdoc cref="OnOneRun"/>
    /// <remarks>A span has a start and an end. One point has neither, and is not refused because it
    /// is too short to be a span: it is refused because it is a point.</remarks>
    protected (OpenTrack? Track, string? Refusal) OnARange(string verb)
    {
        var (target, refusal) = OnOneRun(verb);
        if (target == null)
        {
            return (null, refusal);
        }

        var selection = target.Selection.ClampedTo(target.Track);
        return selection.Count < 2 ? (null, Strings["Refusal.OnePointIsNotARange"]) : (target, null);
    }

    /// <summary>Commits an edit, building the history first if this session has none to hold it.</summary>
    protected void Edit(List<OpenTrack> acting, string action, IReadOnlyDictionary<OpenTrack, string> perTrack, Action edit) =>
        LibraryModel.EnsureHistory(() => Editing.Edit(acting, action, perTrack, edit));

    /// <inheritdoc cref="Edit(List{OpenTrack}, string, IReadOnlyDictionary{OpenTrack, string}, Action)"/>
    protected void Edit(List<OpenTrack> acting, string action, IReadOnlyDictionary<OpenTrack, string> perTrack, Action edit, Action undoFiles) =>
        LibraryModel.EnsureHistory(() => Editing.Edit(acting, action, perTrack, edit, undoFiles));

    /// <inheritdoc cref="Edit(List{OpenTrack}, string, IReadOnlyDictionary{OpenTrack, string}, Action)"/>
    /// <remarks>
    /// When what is acting has a variant attached at the points it is changing, that variant is
    /// detached first, and the question is asked now, before anything is changed: if it goes
    /// ahead, what is detached and what is changed are recorded as one commitment.
    /// </remarks>
    protected void DetachingThen(List<OpenTrack> acting, IEnumerable<(OpenTrack Track, IEnumerable<int> Points)> taking, string action, IReadOnlyDictionary<OpenTrack, string> perTrack, Action edit, Action? undoFiles = null)
    {
        // When nothing would be detached, the edit runs at once and no question is asked.
        var detached = Detaches(taking);
        if (detached.Count == 0)
        {
            run(acting, perTrack, edit);
            return;
        }

        var from = string.Join(", ", detached.Select(d => d.Track.Name).Distinct());
        // Nothing changes until an answer is given. Cancel only logs.
        Ask.Invoke(Strings.Format("Question.Detaches", from), (Strings["Answer.Detach"], confirm), (Strings["Answer.Cancel"], cancel));

        void confirm()
        {
            // The caller's words are copied, not changed. A note about detaching is added after a
            // track's existing words, or stands alone.
            var perTracks = new Dictionary<OpenTrack, string>(perTrack);
            foreach (var (o, _) in detached)
            {
                perTracks[o] = perTracks.TryGetValue(o, out var existing) ? $"{existing}, detached from {o.FamilySpine?.Name}" : $"Detached from {o.FamilySpine?.Name}";
            }

            var tracks = new List<OpenTrack>(acting);
            // The detached variants join the edit, so their marks are recorded and undone with it.
            // A track that is already acting is not added twice.
            tracks.AddRange(detached.Select(d => d.Track).Where(v => !acting.Contains(v)));
            run(tracks, perTracks, () =>
            {
                edit();
                foreach (var (o, variant) in detached)
                {
                    // The marks are set inside the same change as the edit, so one undo restores
                    // both.
                    o.Track.Variant = variant;
                }
            });
        }

        void cancel() => Log("nothing changed.");

        void run(List<OpenTrack> tracks, IReadOnlyDictionary<OpenTrack, string> words, Action change)
        {
            if (undoFiles == null)
            {
                Edit(tracks, action, words, change);
                return;
            }

            Edit(tracks, action, words, change, undoFiles);
        }
    }

    /// <summary>
    /// The variants attached at the points each entry of `taking` is changing, each with the
    /// junction marks it keeps once those junctions are taken off.
    /// </summary>
    protected static List<(OpenTrack Track, VariantMark Remaining)> Detaches(IEnumerable<(OpenTrack Track, IEnumerable<int> Points)> taking)
    {
        var halved = new Dictionary<OpenTrack, List<JunctionMark>>();

        foreach (var (track, points) in taking)
        {
            var taken = points.ToHashSet();

            foreach (var (spine, junction) in JunctionsAt(track, taken))
            {
                var variant = spine.Track.Variant;
                if (variant == null)
                {
                    continue;
                }

                if (!halved.TryGetValue(spine, out var marks))
                {
                    // The spine's marks are copied once. Further junctions taken from the same
                    // spine are then removed from that one list.
                    halved[spine] = marks = variant.Junctions.ToList();
                }

                marks.Remove(junction.Mark);
            }
        }

        return halved
            .Select(pair => (pair.Key, new VariantMark(pair.Value)))
            .ToList();
    }

    /// <summary>
    /// The junctions attached at least one of `points`: on `track` and on its variants, each with
    /// the variant it is for.
    /// </summary>
    protected static List<(OpenTrack Variant, Junction Junction)> JunctionsAt(OpenTrack track, IReadOnlySet<int> points)
    {
        var found = new List<(OpenTrack, Junction)>();

        found.AddRange(new[] { track.Resolved?.Start, track.Resolved?.End }
            .Where(j => j is { IsAttached: true } && points.Contains(j.Value.Mark.End == JunctionEnd.Start ? 0 : track.Track.Count - 1))
            .Select(j => (track, j!.Value)));

        found.AddRange(track.Variants.SelectMany(v => new[] { v.Resolved?.Start, v.Resolved?.End }
            .Where(j => j is { IsAttached: true, SpineIndex: { } i } && points.Contains(i))
            .Select(j => (v, j!.Value))));

        return found;
    }

    /// <summary>The name shown for a junction's end: the start or the finish of its variant.</summary>
    protected string EndName((OpenTrack Variant, Junction Junction) junction) => EndName(junction.Variant, junction.Junction.Mark.End);

    /// <inheritdoc cref="EndName((OpenTrack, Junction))"/>
    protected string EndName(OpenTrack variant, JunctionEnd end) => Strings.Format(end == JunctionEnd.Start ? "Junction.StartOf" : "Junction.FinishOf", variant.Name);

    /// <summary>
    /// Moves `spine`'s file out of its home and removes the home, when the file is all the home
    /// holds and nothing of that name lies above it.
    /// </summary>
    protected void Dissolve(OpenTrack spine)
    {
        var home = Path.GetDirectoryName(Path.GetFullPath(spine.Path))!;
        var parent = Path.GetDirectoryName(home)!;
        var track = Path.Combine(parent, Path.GetFileName(spine.Path));
        // For example, A/Ridge/Ridge.gpx becomes A/Ridge.gpx, but only when Ridge.gpx is the only
        // entry in A/Ridge and A/Ridge.gpx does not exist.
        if (Directory.EnumerateFileSystemEntries(home).Count() != 1 || File.Exists(track))
        {
            return;
        }

        // The move comes first: Directory.Delete without recursion throws on a folder that is not
        // empty.
        MoveFile(spine, track);
        Directory.Delete(home);
    }

    /// <summary>Rescans the library, so it matches the disk.</summary>
    protected void Rescanned() => LibraryModel.Rescan();

    /// <summary>A track's home: its folder, or for a track with variants, the folder above it.</summary>
    protected static string HomeOf(OpenTrack track)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(track.Path))!;
        // For example, a track at A/B/t.gpx has the home A/B, or A if it has variants.
        return track.Variants.Count > 0 ? Path.GetDirectoryName(folder)! : folder;
    }

    /// <summary>
    /// Calls `then` with the family folder and its name. That is the track's own folder when it
    /// already carries the name, or a new subfolder of that name. If that name is taken, a free
    /// name is asked about first.
    /// </summary>
    protected void InFamily(OpenTrack track, Action<string, string> then)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(track.Path))!;
        var name = Path.GetFileNameWithoutExtension(track.Path);

        // Already in a folder of its own name.
        if (Path.GetFileName(folder).Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            then(folder, name);
            return;
        }

        if (!Directory.Exists(Path.Combine(folder, name)))
        {
            then(Path.Combine(folder, name), name);
            return;
        }

        var free = Gpx.TrackFile.Free(folder, name);
        Ask.Invoke(
            Strings.Format("Question.FamilyNameTaken", name, free),
            (Strings.Format("Answer.MakeIt", free), () => then(Path.Combine(folder, free), free)),
            (Strings["Answer.Cancel"], () => Log("nothing changed.")));
    }

    /// <summary>Moves a track's file, and records the move as part of the edit being committed.</summary>
    protected void MoveFile(OpenTrack track, string to)
    {
        var from = track.Path;
        File.Move(from, to);
        // The path is updated only after File.Move succeeds. The move is recorded only when there
        // is a history.
        track.File.Path = to;
        Editing.History?.RecordRename(from, to);
    }
}
