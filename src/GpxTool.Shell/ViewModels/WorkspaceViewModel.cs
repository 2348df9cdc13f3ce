using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The Workspace tab: opens the library's tracks as OpenTracks, one per
/// library track, and derives each family's spine, variants and the problems
/// each variant's attachment has.
/// </summary>
public sealed class WorkspaceViewModel
{
    ShellViewModel Shell;
    readonly Action<string> Log;
    readonly Action<OpenTrack> ZoomTo;
    readonly Action Redraw;

    public WorkspaceViewModel(
        ShellViewModel shell, Action<string> log, Action<OpenTrack> zoomTo, Action redraw)
    {
        Shell = shell;
        Log = log;
        ZoomTo = zoomTo;
        Redraw = redraw;
    }

    /// <summary>A file node in the Library panel: open it in the family layout.
    /// Only track files are opened.</summary>
    public void Open(LibraryNode node)
    {
        if (node?.File is LibraryFile { Kind: LibraryFileKind.Track } file)
            OpenFile(file.Path, zoom: true);
    }

    /// <summary>
    /// A file and every file of its family, laid out together. Returns the
    /// rows opened (or already open), the named file's rows first.
    /// </summary>
    public IReadOnlyList<OpenTrack> OpenFile(string path, bool zoom = true)
    {
        // With no store the family is empty, so the path is reported as not in the library.
        var family = Shell.Store?.FamilyOf(path) ?? Array.Empty<LibraryFile>();
        if (family.Count == 0)
        {
            Log($"! {path} is not in the library.");
            return [];
        }

        // This assumes FamilyOf includes the named file itself. First throws otherwise.
        var file = family.First(f => Paths.Same(f.Path, path));
        // A lone variant is still opened, as an ordinary track.
        if (file.IsVariant && family.Count == 1)
            Log($"{file.Name} records variantOf but is not in a family folder - opened as a plain track.");

        // Opened is raised only when rows were added. Reopening a family that is already open
        // returns its rows silently.
        var before = Shell.Open.Count;
        // OpenOne hands back existing rows for open files, so opening again never duplicates them.
        var opened = family.SelectMany(OpenOne).ToList();
        RefreshFamilies();

        var shown = new List<OpenTrack>();
        // The named file's rows come first, so the zoom lands on them.
        shown.AddRange(opened.Where(o => Paths.Same(o.Path, file.Path)));
        shown.AddRange(opened.Where(o => !Paths.Same(o.Path, file.Path)));

        if (zoom && shown.Count > 0)
            ZoomTo(shown[0]);

        if (Shell.Open.Count > before)
            Opened?.Invoke(shown);
        return shown;
    }

    public event Action<IReadOnlyList<OpenTrack>>? Opened;

    /// <summary>
    /// Derives every family relationship from the rows already open: a spine
    /// - the first row of a non-variant track whose folder is named after it -
    /// gains the variants in its folder, each variant is resolved against it
    /// and its problem written, and a variant is in view only while its spine
    /// is not folded. A compound's parts are in view only while its head is
    /// not folded.
    /// </summary>
    public void RefreshFamilies()
    {
        // Reset first: the same row must not claim correctness from an
        // earlier pass once its spine, or its last variant, is gone.
        foreach (var track in Shell.Open)
        {
            track.Variants = [];
            track.FamilySpine = null;
            track.InView = true;
            track.Problem = null;
            track.NotYetAttached = false;
            track.Resolved = null;
        }
        // Without a store, every row stays in its reset state.
        if (Shell.Store is null) return;

        foreach (var spine in Shell.Open.ToList())
        {
            // Full paths let relative and absolute paths to the same folder compare equal.
            var folder = Path.GetDirectoryName(Path.GetFullPath(spine.Path))!;
            if (spine.Track.Variant is not null) continue;
            // A spine's folder shares its file name, ignoring case and extension. For example,
            // Alps/Alps.gpx qualifies and Alps/Day1.gpx does not.
            if (!Path.GetFileName(folder).Equals(
                Path.GetFileNameWithoutExtension(spine.Path),
                StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first row of a file can be a spine.
            if (Shell.Open.First(o => o.File == spine.File) != spine) continue;

            // Non-recursive: only the variants in the spine's own folder.
            var variants = Shell.Open
                .Where(o => o.Track.Variant is not null
                    && Paths.Same(Path.GetDirectoryName(Path.GetFullPath(o.Path))!, folder))
                .ToList();
            // A candidate with no variants is left as a plain row with empty Variants.
            if (variants.Count == 0) continue;
            spine.Variants = variants;

            var outing = Outing.Of(spine.Track,
                variants.Select(v => v.Track));

            foreach (var resolved in outing.Variants)
            {
                // Rows are matched to resolved variants by track reference. First throws if Outing
                // returns a track not among these rows.
                var child = variants.First(v => v.Track == resolved.Track);
                child.FamilySpine = spine;
                child.Resolved = resolved;
                // A variant stays hidden while its spine is folded.
                child.InView = !spine.Folded;
                child.NotYetAttached = resolved.IsNotYetAttached;
                child.Problem = resolved.IsBroken ? Problem(resolved) : null;
            }
        }

        // This runs after the reset above set InView to true, so folded heads hide their parts
        // again.
        foreach (var spine in Shell.Open.Where(o => o.Parts.Count > 0))
            foreach (var part in spine.Parts)
                part.InView = !spine.Folded;
    }

    /// <summary>
    /// Gives one message per end that is not attached. A Moved end and an end the spine lacks use
    /// different strings. If both ends are attached, the result is empty.
    /// </summary>
    string Problem(Variant variant) => string.Join(" ", new[]
    {
        (End: variant.Start, Label: "Workspace.EndStart"),
        (End: variant.End, Label: "Workspace.EndFinish"),
    }.Where(end => end.End is { IsAttached: false })
        .Select(end => Shell.Strings.Format(
            end.End!.Value.State == JunctionState.Moved ? "Workspace.BrokenEndMoved" : "Workspace.BrokenSpineLacks",
            Shell.Strings[end.Label])));

    /// <summary>
    /// Folds or unfolds a spine, hiding or showing the rows beneath it.
    /// Returns the rows that were hidden, or none on unfolding.
    /// </summary>
    public static IReadOnlyList<OpenTrack> Fold(OpenTrack spine)
    {
        // Returns the rows that were hidden so the caller can act on them. Unfolding returns none.
        spine.Folded = !spine.Folded;
        foreach (var beneath in spine.Beneath)
            beneath.InView = !spine.Folded;
        return spine.Folded ? spine.Beneath : Array.Empty<OpenTrack>();
    }

    /// <summary>
    /// The rows a toggle switches and the state it turns them to: the
    /// selection when the clicked row is in it, the clicked row otherwise,
    /// narrowed by eligible. The toggle turns on wherever at most half would
    /// be on once the clicked row's own state is flipped.
    /// </summary>
    public static (IReadOnlyList<T> Rows, bool Turn) Switching<T>(
        IReadOnlyList<T> selected, T clicked, Func<T, bool> state, Func<T, bool>? eligible = null) where T : class
    {
        // A clicked row outside the selection switches alone.
        var rows = selected.Contains(clicked) ? selected.ToList() : [clicked];
        if (eligible is not null) rows = rows.Where(eligible).ToList();
        // When eligibility leaves nothing, nothing is switched.
        if (rows.Count == 0) return ([], false);

        // The clicked row counts with its state inverted. For three rows where the clicked row
        // reads true, one other reads true and one reads false, on = 0+1+0 = 1. Since 2 <= 3, Turn
        // is true. Ties also turn on.
        var on = rows.Count(row => row == clicked ? !state(row) : state(row));
        return (rows, on * 2 <= rows.Count);
    }

    /// <summary>
    /// Switches Locked (visible rows only) or Visible for the rows a click
    /// reaches; switching Visible also switches each row's variants and parts.
    /// </summary>
    public static void Toggle(
        IReadOnlyList<OpenTrack> selected, OpenTrack clicked, bool lockToggle)
    {
        var (rows, turn) = Switching(selected, clicked,
            track => lockToggle ? track.Locked : track.Visible,
            lockToggle ? track => track.Visible : null);
        foreach (var track in rows)
            if (lockToggle)
                track.Locked = turn;
            else
            {
                track.Visible = turn;
                // Variants and parts follow their row even when they are not selected themselves.
                foreach (var variant in track.Variants)
                    variant.Visible = turn;
                foreach (var part in track.Parts)
                    part.Visible = turn;
            }
    }

    /// <summary>One file's tracks, as OpenTracks. A file opened before comes
    /// back as its existing rows; a compound's tracks share its one document,
    /// with its first row the head owning the rest.</summary>
    IReadOnlyList<OpenTrack> OpenOne(LibraryFile file)
    {
        var already = Shell.Open.Where(o => o.Path == file.Path).ToList();
        if (already is { Count: > 0 }) return already;

        try
        {
            var opened = new OpenDocument(file.Path, GpxDocument.Load(file.Path));
            var rows = new List<OpenTrack>();
            var compound = file.IsCompound;
            // The compound colour is picked once, before any of this file's rows are added, so
            // every part shares it.
            var compoundColour = TrackPalette.Next(Shell.Open.Select(o => o.Colour));
            foreach (var mapped in Shell.Mapper.Read(opened.Document, Log))
            {
                // The first row, and every row of a plain file, takes the file name. Later parts
                // of a compound take their own track name, or the file name when they have none.
                var name = compound && rows.Count > 0 ? mapped.Track.Name ?? file.Name : file.Name;
                var track = new OpenTrack(opened, name, mapped)
                {
                    // Every part of a compound file takes the same colour.
                    Colour = compound
                        ? compoundColour
                        : TrackPalette.Next(Shell.Open.Select(o => o.Colour)),
                };
                // Any property change on a row redraws the view.
                track.PropertyChanged += (_, _) => Redraw();
                Shell.Open.Add(track);
                rows.Add(track);
            }

            // A compound's parts merge into its head as rows the head owns
            // (Parts), folded beneath it.
            if (compound && rows is [var head, .. var rest])
            {
                head.Holding = EditingSession.Holding(
                    Shell.Strings, file.Tracks.Count, file.Waypoints);
                // A compound opens folded. RefreshFamilies then hides its parts through Folded.
                head.Folded = true;
                head.Parts = rest;
                foreach (var part in rest)
                    part.CompoundHead = head;
            }

            Log($"opened {file.Name} ({file.Tracks.Sum(t => t.Points)} points)" +
                (file.IsFormatted ? "" : " - not laid out yet; its first edit will rewrite every line."));
            Redraw();
            return rows;
        }
        catch (Exception ex)
        {
            // A file that fails to load is logged and gives no rows, while the rest of its family
            // still opens.
            Log($"! {file.Name}: {ex.Message}");
            return [];
        }
    }

    /// <summary>Open every named path, then zoom to the last track open.</summary>
    public void OpenAll(IEnumerable<string> paths)
    {
        foreach (var path in paths)
            OpenFile(path, zoom: false);
        // The zoom happens once, after every path is opened, rather than once per file.
        ZoomTo(Shell.Open.LastOrDefault()!);
    }
}
