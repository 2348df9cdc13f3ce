using GpxTool.Gpx;
using GpxTool.Core;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;
using GpxTool.Providers.History;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Everything about taking an edit, being able to undo it, and recording what comes of it -
/// once, for everywhere an edit can be made.
///
/// One history for the whole of that: undo whatever you did last, whether that was an
/// edit of a track or of a waypoints file.
/// </summary>
public sealed class EditingSession
{
    readonly IStrings strings;
    readonly Action<string> log;
    readonly AskChannel ask;
    readonly Action afterEdit;
    readonly Func<IReadOnlyList<OpenTrack>> openTracks;
    readonly GpxTrackMapper mapper;
    readonly Func<string, IEnumerable<string>>? familyOf;
    TrackHistory? _history;
    EditHistory _edits = new();

    public EditingSession(IStrings strings, Action<string> log, AskChannel ask, Action afterEdit,
                          Func<IReadOnlyList<OpenTrack>> openTracks,
                          GpxTrackMapper mapper, Func<string, IEnumerable<string>>? familyOf = null)
    {
        this.strings = strings;
        this.log = log;
        this.ask = ask;
        this.afterEdit = afterEdit;
        this.openTracks = openTracks;
        this.mapper = mapper;
        this.familyOf = familyOf;
    }

    /// <summary>
    /// The history in use, or null when this library keeps none. Edits, conversions,
    /// layouts and saves are recorded into it.
    /// </summary>
    public TrackHistory? History
    {
        //
        // A previous history is closed when another replaces it.
        //
        get => _history;
        set
        {
            // Setting the same instance again keeps it open; setting null closes the previous one.
            if (!ReferenceEquals(_history, value))
            {
                _history?.Dispose();
            }
            _history = value;
        }
    }

    /// <summary>
    /// Files emptied of their content that still count among the files to save.
    /// </summary>
    public HashSet<OpenDocument> Emptied { get; } = new();

    public bool CanUndo => _edits.CanUndo;

    public bool CanRedo => _edits.CanRedo;

    /// <summary>
    /// One of these per action that has been edited and not yet saved, in the order they
    /// were edited. Being since the last save is what ties an action to the version it
    /// leaves behind.
    /// </summary>
    readonly List<Dictionary<OpenDocument, Words>> _sinceSave = new();

    /// <summary>
    /// Every file an edit this session has touched - what an undo or a redo acts on
    /// when the edit named no files in its `Tag`.
    /// </summary>
    readonly HashSet<OpenDocument> _touched = new();

    /// <summary>
    /// Whether each file was dirty before the last edit - what its Dirty flag goes back
    /// to when that edit is taken back.
    /// </summary>
    Dictionary<OpenDocument, bool> _dirtyBefore = new();

    /// <summary>
    /// The paths a save has written.
    /// </summary>
    public event Action<IReadOnlyList<string>>? Saved;

    /// <summary>
    /// A file's edits recorded without it being saved - see RecordWhileEditing.
    /// </summary>
    public event Action<IReadOnlyList<string>>? Recorded;

    /// <summary>
    /// Raised after every edit, undo or redo has settled.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Raised whenever the history is about to move.
    /// </summary>
    public event Action? Moving;

    /// <summary>
    /// Counts every move of the history.
    /// </summary>
    public int Version { get; private set; }

    public object? UndoToken => _edits.UndoToken;

    void Bump()
    {
        // Moving is raised before every caller changes the history, so listeners see the state
        // from before the move.
        Version++;
        Moving?.Invoke();
    }

    /// <param name="historyOnly">Keep what the next save still owes the open files: the emptied files and the edits' words.</param>
    public void Reset(bool historyOnly = false)
    {
        Bump();
        // _touched is always cleared. With historyOnly, Emptied and the edits' words survive, so
        // the next save still names edits made before the reset.
        _touched.Clear();
        if (!historyOnly)
        {
            Emptied.Clear();
            _sinceSave.Clear();
        }
        // A fresh EditHistory drops every undo and redo step.
        _edits = new EditHistory();
    }

    public void Edit(List<OpenTrack> acting, string action, IReadOnlyDictionary<OpenTrack, string> perTrack, Action edit) =>
        LayOutFirst([.. acting.Select(o => o.File)], () =>
            Apply(acting, action, perTrack, () =>
                _edits.Do(action, [.. acting.Select(o => o.Track)], edit, FilesOf(acting))));

    /// <summary>
    /// An edit that changes files besides the points: `undoFiles` puts those back, and
    /// the tracks' points and variant are restored as they were before the edit.
    /// </summary>
    public void Edit(List<OpenTrack> acting, string action, IReadOnlyDictionary<OpenTrack, string> perTrack,
                     Action edit, Action undoFiles) =>
        LayOutFirst([.. acting.Select(o => o.File)], () =>
        {
            // The snapshot is taken after layout and before the edit, so undo returns to the
            // laid-out state rather than the file as it arrived. Points are copied into arrays so
            // later edits can't reach them.
            var before = acting.Select(o => o.Track).Distinct()
                               .Select(t => (Track: t, Points: t.Points.ToArray(), Variant: t.Variant))
                               .ToList();
            Apply(acting, action, perTrack, () =>
                _edits.Do(action, () =>
                {
                    // The files are put back before the tracks' points and variant.
                    undoFiles();
                    foreach (var (track, points, variant) in before)
                    {
                        track.ReplaceAll(points);
                        track.Variant = variant;
                    }
                }, edit, FilesOf(acting)));
        });

    public void LaidOutThen(OpenTrack track, Action then) => LayOutFirst([track.File], then);

    public void LaidOutThen(OpenDocument file, Action then) => LayOutFirst([file], then);

    public void EditWaypoints(OpenWaypoints file, string action, Action undo, Action redo) =>
        EditWaypoints([file], action, undo, redo);

    public void EditWaypoints(IReadOnlyList<OpenWaypoints> files, string action, Action undo, Action redo)
    {
        LayOutFirst([.. files.Select(f => f.File)], () =>
        {
            // Dirty flags are noted before they are set below, so that TakeBack can restore them.
            _dirtyBefore = files.Select(f => f.File).Distinct().ToDictionary(f => f, f => f.Dirty);
            Bump();
            _edits.Do(action,
                      () => { undo(); Refresh(); },
                      () => { redo(); Refresh(); },
                      files.Select(f => f.File).Distinct().ToArray());

            var words = new Dictionary<OpenDocument, Words>();
            foreach (var file in files)
            {
                // A waypoint edit counts no points gained or lost.
                words[file.File] = new Words(action, 0);
                file.File.Dirty = true;
                _touched.Add(file.File);
            }
            // An action makes one entry, however many files it touched.
            _sinceSave.Add(words);

            log($"{action} - not written yet; save to keep it.");
            Settled();
        });

        void Refresh()
        {
            foreach (var file in files) file.Changed();
        }
    }

    /// <summary>
    /// A step in the history that changes no file: nothing is recorded or saved for it.
    /// </summary>
    public void Mark(object token, string action, Action undo, Action redo)
    {
        // A mark adds no words and touches no file, and no Dirty flag changes.
        Bump();
        _edits.Mark(token, action, undo, redo);
        log(action + ".");
        Settled();
    }

    public bool DropLast(object token) => _edits.DropLast(token);

    public bool Holds(object token) => _edits.Holds(token);

    void LayOutFirst(IReadOnlyList<OpenDocument> files, Action andThen)
    {
        //
        // First, fold in the open files of the same family as the ones being edited, so
        // that they are laid out and edited together.
        //
        if (familyOf is not null)
        {
            // Family paths are compared as full paths, ignoring case.
            var family = files
                .SelectMany(f => familyOf(f.Path))
                .Select(Path.GetFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only open tracks are folded in; open waypoints files are not.
            files = files.Concat(openTracks().Select(o => o.File)
                                             .Where(d => family.Contains(Path.GetFullPath(d.Path))))
                         .Distinct().ToList();
        }
        //
        // A compound file must be taken apart before any of it can be edited: its tracks
        // go to a folder of their own and the original stays as it was, so nothing
        // here has to learn that a file can hold more than one track.
        //
        if (files.FirstOrDefault(f => CompoundFile.Is(f.Document)) is { } compound)
        {
            // A compound file anywhere in the group ends the edit here, and andThen never runs;
            // Separate tells the user to make the edit again.
            AskToSeparate(compound, editing: true);
            return;
        }

        //
        // A foreign format is converted before anything else may be done to the file.
        //
        if (files.Select(f => (File: f, Format: ForeignFormats.Of(f.Path))).FirstOrDefault(f => f.Format is not null)
                  is { File: { } foreign, Format: { } format })
        {
            var name = Path.GetFileName(foreign.Path);
            ask.Invoke(
                strings.Format("Question.Convert", name, Path.GetFileName(ConvertedPath(foreign)), format.Name),
                (strings["Answer.ConvertIt"], () =>
                {
                    // Convert marks the file laid out, so after this the file won't be asked about
                    // layout again.
                    Convert(foreign);
                    // The whole check runs again, so any further foreign, compound or unlaid file
                    // is asked about in turn before andThen.
                    LayOutFirst(files, andThen);
                }),
                (strings["Answer.CancelTheEdit"], () => log($"nothing changed - {name} is still as it arrived.")));
            return;
        }

        // Distinct is needed because without a family function the list is taken as it came.
        var unlaid = files.Distinct().Where(f => !f.LaidOut).ToList();
        if (unlaid.Count == 0)
        {
            andThen();
            return;
        }

        //
        // A file not in the library's layout is standardised to it before anything
        // is changed in it.
        //
        string aboutOriginal = strings[History is null ? "Question.LayOutNoHistory" : "Question.LayOutRecorded"];

        // Several unlaid files are asked about in one question, and the answer lays them all out
        // together.
        if (unlaid.Count > 1)
        {
            var names = string.Join(", ", unlaid.Select(f => Path.GetFileName(f.Path)));
            ask.Invoke(
                strings.Format("Question.LayOutMany", names, aboutOriginal),
                (strings["Answer.LayItOut"], () =>
                {
                    foreach (var f in unlaid) Standardise(f);
                    // After Standardise every file is laid out, so this call goes straight to
                    // andThen.
                    LayOutFirst(files, andThen);
                }),
                (strings["Answer.CancelTheEdit"], () => log($"nothing changed - {names} as they arrived.")));
        }
        else
        {
            var next = unlaid[0];
            ask.Invoke(
                strings.Format("Question.LayOut", Path.GetFileName(next.Path), aboutOriginal),
                (strings["Answer.LayItOut"], () =>
                {
                    Standardise(next);
                    LayOutFirst(files, andThen);
                }),
                (strings["Answer.CancelTheEdit"], () => log($"nothing changed - {Path.GetFileName(next.Path)} is still as it arrived.")));
        }
    }

    /// <summary>
    /// Told when a file has been taken apart into a folder of its own.
    /// </summary>
    public event Action<OpenDocument, CompoundFile.Separated>? Separated;

    /// <summary>
    /// Offered when a file holds several tracks - a CompoundFile - and nothing may be done
    /// to such a file until each is its own.
    /// `editing` says the offer is made to set an edit up, which the question mentions.
    /// </summary>
    public void AskToSeparate(OpenDocument file, bool editing = false)
    {
        var name = Path.GetFileName(file.Path);
        // Segments are counted anywhere in the document, while waypoints are counted only among
        // the root's direct children. The segment count is what Holding calls tracks.
        var segments = file.Document.Xml.Descendants().Count(e => e.Name.LocalName == "trkseg");
        var waypoints = file.Document.Xml.Root!.Elements().Count(e => e.Name.LocalName == "wpt");

        ask.Invoke(
            strings.Format("Question.Separate", name, Holding(strings, segments, waypoints),
                           Path.GetFileName(CompoundFile.FolderFor(file.Path)))
          + (editing ? strings["Question.SeparateEdit"] : ""),
            (strings["Answer.MergeTracks"], () => Separate(file, merge: true, editing: editing)),
            (strings["Answer.OneFilePerTrack"], () => Separate(file, merge: false, editing: editing)),
            (strings["Answer.CancelTheEdit"], () => log($"nothing changed - {name} is still as it arrived.")));
    }

    /// <summary>
    /// What a file holds, named for the question asking whether to take it apart.
    /// </summary>
    public static string Holding(IStrings strings, int tracks, int waypoints)
    {
        // For example, 3 and 0 give Count.Tracks with 3 alone, while 1 and 2 join Count.Track and
        // Count.Waypoints through Count.Holding.
        var trackWords = tracks == 1 ? strings["Count.Track"] : strings.Format("Count.Tracks", tracks);
        return waypoints == 0
            ? trackWords
            : strings.Format("Count.Holding",
                             trackWords,
                             waypoints == 1 ? strings["Count.Waypoint"] : strings.Format("Count.Waypoints", waypoints));
    }

    void Separate(OpenDocument file, bool merge, bool editing)
    {
        var name = Path.GetFileName(file.Path);
        CompoundFile.Separated separated;
        try
        {
            separated = CompoundFile.Separate(file.Document, file.Path, merge);
        }
        catch (Exception ex)
        {
            // On failure nothing is recorded and Separated is not raised.
            log($"! separating {name}: {ex.Message}");
            return;
        }

        //
        // The pieces' first version is the beginning of their history under their own names.
        //
        var description = strings.Format("Version.Separated", name);
        // Waypoints is null when the file had none, and OfType drops it. A failed recording is
        // logged and the other pieces are still recorded.
        foreach (var piece in separated.Tracks.Append(separated.Waypoints).OfType<string>())
        {
            try { History?.Record(piece, description, important: false); }
            catch (Exception ex) { log($"! recording {Path.GetFileName(piece)}: {ex.Message}"); }
        }

        //
        // An edit in progress is cut off here rather than followed into the folder:
        // its track lives in another file now.
        //
        var folder = Path.GetFileName(separated.Folder);
        log($"separated {name} into {folder}/: " +
            (merge ? $"one track of {separated.Jumps.Count + 1} joined" : $"{separated.Tracks.Count} tracks") +
            (separated.Waypoints is null ? "" : " and a waypoint file") +
            $"; {name} is as it was.");
        if (separated.Jumps.Count > 0)
        {
            log("  joined across " + string.Join(", ", separated.Jumps.Select(j => $"{j:F0} m")) + ".");
        }
        if (editing)
        {
            log("the edit was not made - its track is in another file now; do it again there.");
        }

        // Raised whether or not an edit was waiting; that edit is not replayed.
        Separated?.Invoke(file, separated);
    }

    /// <summary>
    /// A converted file gets a free .gpx path of its own beside the original, which is
    /// left as it was found.
    /// </summary>
    static string ConvertedPath(OpenDocument file)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(file.Path))!;
        return Path.Combine(folder, TrackFile.Free(folder, Path.GetFileNameWithoutExtension(file.Path)) + ".gpx");
    }

    void Convert(OpenDocument file)
    {
        var name = Path.GetFileName(file.Path);
        var path = ConvertedPath(file);

        //
        // Written and adopted before being recorded, as Standardise is, so that nothing
        // is lost if the recording fails.
        //
        file.Document.Save(path);
        // The path is switched only after the write succeeded. Later saves go to the new file and
        // the original stays untouched.
        file.Path = path;
        file.LaidOut = true;
        var entry = History?.Record(path, strings.Format("Version.Converted", name), important: false);

        log($"converted {name} to {Path.GetFileName(path)}" +
            (entry is null ? " (not recorded - this library keeps no history)." : ", and recorded it."));
    }

    /// <summary>
    /// Written out in the library's layout and recorded, with nothing of it being changed besides.
    ///
    /// Written and marked laid out before being recorded, as Convert is, so that nothing is lost
    /// if the recording fails.
    /// </summary>
    void Standardise(OpenDocument file)
    {
        // The file is overwritten in place in the library's layout.
        file.Document.Save(file.Path);
        file.LaidOut = true;
        var entry = History?.RecordFormatted(file.Path);

        log($"laid out {Path.GetFileName(file.Path)}" +
            (entry is null ? " (not recorded - this library keeps no history)." : ", and recorded it."));
    }

    void Apply(List<OpenTrack> acting, string action, IReadOnlyDictionary<OpenTrack, string> perTrack,
               Action record)
    {
        //
        // Whether each file was dirty is noted before anything could change it, so that
        // taking the edit back can restore it.
        //
        var wasDirty = acting.Select(o => o.File).Distinct().ToDictionary(f => f, f => f.Dirty);

        //
        // How many points each track gained or lost is counted from the tracks as the
        // edit left them.
        //
        var countBefore = acting.Distinct().ToDictionary(o => o, o => o.Track.Count);

        Bump();
        // The point counts are read after this, so taken is the change the edit made.
        record();
        // _dirtyBefore is replaced only now, so TakeBack restores the flags from before this edit
        // alone.
        _dirtyBefore = wasDirty;

        var words = new Dictionary<OpenDocument, Words>();
        foreach (var track in acting.Distinct())
        {
            // For example, a track of 120 points left with 117 gives -3.
            var taken = track.Track.Count - countBefore[track];

            //
            // Several tracks in one file are summed into one entry for that file.
            //
            words[track.File] = words.TryGetValue(track.File, out var earlier)
                ? new(earlier.Text + ", " + perTrack[track], earlier.Points + taken)
                : new(perTrack[track], taken);
        }

        _sinceSave.Add(words);

        foreach (var file in acting.Select(o => o.File))
        {
            file.Dirty = true;
            _touched.Add(file);
        }

        // The acting tracks' selections are cleared; the other open tracks' selections are only
        // clamped in Settled.
        foreach (var track in acting) track.Selection = Selection.Empty;
        log($"{action} - not written yet; save to keep it.");
        Settled();
    }

    void Settled()
    {
        //
        // Every open track's selection is clamped to what is left of the track.
        //
        foreach (var track in openTracks()) track.Selection = track.Selection.ClampedTo(track.Track);

        // afterEdit runs before Changed is raised.
        afterEdit();
        Changed?.Invoke();
    }

    /// <summary>
    /// Takes back the last edit as if it had never been made: nothing is recorded for it,
    /// and each file's Dirty flag goes back to what it was before it.
    /// </summary>
    /// <returns>Whether there was an edit to take back.</returns>
    public bool TakeBack()
    {
        // With nothing to forget, nothing moves and no Bump is made.
        if (!_edits.Forget()) return false;

        Bump();

        //
        // The edit's words did not happen, as far as a save is concerned.
        //
        if (_sinceSave.Count > 0) _sinceSave.RemoveAt(_sinceSave.Count - 1);

        // The flags are emptied after use so they can't be applied again to a later step.
        foreach (var (file, wasDirty) in _dirtyBefore) file.Dirty = wasDirty;
        _dirtyBefore = new();

        log("took back that point - it was the first click of a double-click.");
        Settled();
        return true;
    }

    public void Undo()
    {
        // Nothing moves when there is nothing to undo, so no Bump is made.
        if (!_edits.CanUndo)
        {
            log("nothing to undo.");
            return;
        }

        // The action name is read before Undo, while it still names the step about to be undone.
        var action = _edits.UndoAction;
        Bump();

        // A mark names no files, so no words are kept and no Dirty flag is set.
        if (_edits.UndoIsMark)
        {
            _edits.Undo();
            log($"undid: {action}");
            Settled();
            return;
        }

        //
        // The action's files are named by the edit in its `Tag`.
        //
        var changed = StepFiles(_edits.UndoTag);

        _edits.Undo();

        //
        // The last edit's words are dropped; where there are none since the save, the
        // undo itself is what the next version has to say.
        //
        if (_sinceSave.Count > 0)
        {
            _sinceSave.RemoveAt(_sinceSave.Count - 1);
        }
        else if (action is not null)
        {
            // After a save, undoing "Cut 3 points" gives each file Version.Undid with "cut 3
            // points" as the wording for its next version.
            _sinceSave.Add(changed.ToDictionary(f => f, _ => new Words(
                strings.Format("Version.Undid", action.ToLowerInvariant()), 0)));
        }

        // Files are marked dirty even when the undo brings them back to their saved contents.
        foreach (var file in changed) file.Dirty = true;

        log($"undid: {action}");
        Settled();
    }

    /// <summary>
    /// The files an edit acted on.
    /// </summary>
    static OpenDocument[] FilesOf(List<OpenTrack> acting) =>
        acting.Select(o => o.File).Distinct().ToArray();

    /// <summary>
    /// The files an undo or a redo acts on, as the edit named them in its `Tag`: a
    /// collection of them. Where none was named, every file an edit has touched.
    /// </summary>
    IReadOnlyCollection<OpenDocument> StepFiles(object? tag) =>
        tag as IReadOnlyCollection<OpenDocument>
     ?? [.. _touched];

    public void Redo()
    {
        if (!_edits.CanRedo)
        {
            log("nothing to redo.");
            return;
        }

        var action = _edits.RedoAction;
        Bump();

        if (_edits.RedoIsMark)
        {
            _edits.Redo();
            log($"redid: {action}");
            Settled();
            return;
        }

        var changed = StepFiles(_edits.RedoTag);

        _edits.Redo();
        if (action is not null)
        {
            //
            // A redone edit counts as an edit of its files again, under its own wording.
            //
            _sinceSave.Add(changed.ToDictionary(f => f, _ => new Words(action, 0)));
        }

        foreach (var file in changed) file.Dirty = true;

        log($"redid: {action}");
        Settled();
    }

    public List<OpenDocument> Dirty(IReadOnlyList<OpenTrack> open, IReadOnlyList<OpenWaypoints>? waypoints = null) =>
        open.Select(o => o.File).Concat((waypoints ?? []).Select(w => w.File))
            .Concat(Emptied)
            .Distinct()
            .Where(f => f.Dirty)
            .ToList();

    /// <summary>
    /// Writes every dirty file and records a version of each. Returns the paths written.
    /// </summary>
    public IReadOnlyList<string> Save(IReadOnlyList<OpenTrack> open, IReadOnlyList<OpenWaypoints>? waypoints = null)
    {
        waypoints ??= [];
        var dirty = Dirty(open, waypoints);
        if (dirty.Count == 0)
        {
            log("nothing to save.");
            return Array.Empty<string>();
        }

        var saved = new List<string>();
        var done = new List<OpenDocument>();
        foreach (var file in dirty)
        {
            try
            {
                //
                // The tracks' and waypoints' own points go into the document first.
                //
                foreach (var track in open.Where(o => ReferenceEquals(o.File, file)))
                {
                    // The mapped points go into the document first; otherwise the save would write
                    // the document as it was before the edits.
                    mapper.Write(track.Mapped);
                }
                foreach (var w in waypoints.Where(w => ReferenceEquals(w.File, file))) w.Write();

                file.Document.Save(file.Path);
                // Dirty is cleared only after a successful write. A failing file stays dirty and
                // out of done, so its words are kept for the next try.
                file.Dirty = false;
                saved.Add(file.Path);
                done.Add(file);

                //
                // The version is named for the edits made to this file since its last save.
                //
                var description = Describe(file);
                var entry = History?.Record(file.Path, description.Length > 0 ? description : "Saved",
                                           important: false);
                // With a history present, a null entry means the latest version already holds this
                // content.
                log($"saved {Path.GetFileName(file.Path)}" +
                    (entry is not null ? $", as: {entry.Description}"
                     : History is null ? " (not recorded - this library keeps no history)."
                     : ", which its latest version already holds."));
            }
            catch (Exception ex)
            {
                log($"! saving {Path.GetFileName(file.Path)}: {ex.Message}");
            }
        }

        // Only the files actually written lose their words.
        StartWordsAgain(done);
        if (saved.Count > 0) Saved?.Invoke(saved);
        return saved;
    }

    /// <summary>
    /// What one file's version is called - its own edits since it was last written,
    /// summed by Summarise. Empty where the file has had no edit.
    /// </summary>
    string Describe(OpenDocument file) => Summarise(strings,
        _sinceSave.Where(entry => entry.ContainsKey(file)).Select(entry => entry[file]));

    /// <summary>
    /// The words of the given edits are forgotten for the files just written; an edit left
    /// with no words for any file is no longer since the save.
    /// </summary>
    void StartWordsAgain(IReadOnlyCollection<OpenDocument> done)
    {
        foreach (var entry in _sinceSave)
        {
            foreach (var file in done) entry.Remove(file);
        }
        _sinceSave.RemoveAll(entry => entry.Count == 0);
    }

    /// <summary>
    /// What a file's own run of edits reads as: the edits grouped by their verb, in the
    /// order they were met. A verb met once keeps its own words; one met several times is
    /// told with how often, and with the points gained or lost where there were any.
    /// </summary>
    /// <remarks>
    /// The verb is the edit's wording up to its first space (`Words.Text.Split(' ', 2)[0]`).
    /// </remarks>
    public static string Summarise(IStrings strings, IEnumerable<Words> actions) =>
        string.Join(", ", actions
            .GroupBy(w => w.Text.Split(' ', 2)[0], StringComparer.Ordinal)
            .Select(verb =>
            {
                // Verbs are grouped ordinally, in the order they were first met. For example, "Cut
                // 3 points" and "Cut 2 points" with -3 and -2 give "Cut", 2 times, "−5". A total
                // of 0 falls back to Version.Repeated.
                var times = verb.Count();
                return times == 1
                    ? verb.First().Text
                    : verb.Sum(w => w.Points) is { } taken and not 0
                    ? strings.Format("Version.RepeatedPoints", verb.Key, times,
                                     taken.ToString("+#;−#", System.Globalization.CultureInfo.InvariantCulture))
                    : strings.Format("Version.Repeated", verb.Key, times);
            }));

    /// <summary>
    /// What an action is recorded as for one file, and how many points it gained or lost.
    /// </summary>
    public readonly record struct Words(string Text, int Points = 0);

    /// <summary>
    /// Record the dirty files' edits without writing them out - the editing version of
    /// Save. The versions are only remembered in the history as unsaved.
    /// </summary>
    public IReadOnlyList<string> RecordWhileEditing(IReadOnlyList<OpenTrack> open, IReadOnlyList<OpenWaypoints>? waypoints = null)
    {
        var history = History;
        // Without a history nothing is recorded and the words are kept.
        if (history is null) return [];
        waypoints ??= [];

        var recorded = new List<string>();
        var done = new List<OpenDocument>();
        foreach (var file in Dirty(open, waypoints))
        {
            try
            {
                foreach (var track in open.Where(o => ReferenceEquals(o.File, file)))
                {
                    mapper.Write(track.Mapped);
                }
                foreach (var w in waypoints.Where(w => ReferenceEquals(w.File, file))) w.Write();

                var described = Describe(file);
                var description = described.Length > 0 ? described : strings["Version.Edited"];
                // The document's bytes are recorded without the file being written, so the file
                // stays dirty.
                var entry = history.RecordUnsaved(file.Path, file.Document.ToBytes(), description);

                //
                // Restarted whether or not anything was recorded: the words have been
                // put to use either way.
                //
                done.Add(file);
                // A null entry means nothing was recorded: no log and no event, but the words
                // still restart.
                if (entry is null) continue;

                recorded.Add(file.Path);
                log($"recorded {Path.GetFileName(file.Path)} while editing: {entry.Description} - not written yet.");
            }
            catch (Exception ex)
            {
                log($"! recording {Path.GetFileName(file.Path)} while editing: {ex.Message}");
            }
        }

        StartWordsAgain(done);
        if (recorded.Count > 0) Recorded?.Invoke(recorded);
        return recorded;
    }

    /// <summary>
    /// Sets the unsaved edits of the given dirty files aside in the history.
    /// </summary>
    public void SetAside(IEnumerable<OpenDocument> files)
    {
        var history = History;
        if (history is null) return;

        // Only dirty files are set aside, each once.
        foreach (var file in files.Where(f => f.Dirty).Distinct())
        {
            try
            {
                if (history.SetAside(file.Path) is not null)
                {
                    log($"set aside the unsaved edits to {Path.GetFileName(file.Path)} - they stay in its history.");
                }
            }
            catch (Exception ex)
            {
                log($"! setting aside the unsaved edits to {Path.GetFileName(file.Path)}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Edits recorded as unsaved by an instance that did not end cleanly are offered back.
    /// Yes writes the unsaved state back into the files; No sets it aside, so it stays
    /// in the history.
    /// </summary>
    public void OfferUnsaved(Action then)
    {
        // Without a history, then runs at once.
        var unsaved = History?.Unsaved() ?? [];
        if (unsaved.Count == 0)
        {
            then();
            return;
        }

        var names = string.Join(", ", unsaved.Select(u => Path.GetFileName(u.Path)));
        // The time shown is the latest of the unsaved versions, in local time.
        var when = unsaved.Max(u => u.Version.When).LocalDateTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        ask.Invoke(
            strings.Format("Question.RestoreUnsaved", names, when),
            (strings["Answer.PutThemBack"], () =>
            {
                foreach (var (path, entry) in unsaved)
                {
                    try
                    {
                        var data = History?.Read(path, entry.Id);
                        if (data is null) continue;

                        // The bytes go to a side file that is then moved over the original, so a
                        // failed write leaves the original file as it was.
                        File.WriteAllBytes(path + ".new", data);
                        File.Move(path + ".new", path, overwrite: true);
                        log($"put back the unsaved edits to {Path.GetFileName(path)}: {entry.Description}.");
                    }
                    catch (Exception ex)
                    {
                        log($"! putting back {Path.GetFileName(path)}: {ex.Message}");
                    }
                }
                // then runs once every file has been tried, including those that failed.
                then();
            }),
            (strings["Answer.LeaveThemInTheHistory"], () =>
            {
                foreach (var (path, _) in unsaved)
                {
                    History?.SetAside(path);
                }
                log($"left the unsaved edits to {names} in the history.");
                then();
            }));
    }
}
