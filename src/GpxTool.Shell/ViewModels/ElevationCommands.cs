using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GpxTool.Core;
using GpxTool.Providers.Elevation;
using System;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The elevation commands - the one feature that crosses a workspace boundary this way, since its
/// subject is whichever screen the user is looking at rather than a screen of its own. <c>Re-resolve
/// elevation</c> reads the selection when the Map has it and the picked tracks when the workspace
/// does.<para>
/// Like the other command-group CommandParts it holds no state of its own: the preview and the
/// line of a running download are the shell's, the tiles on disk are the ground's.
/// </para></summary>
public sealed class ElevationCommands : CommandPart
{
    public ElevationCommands(CommandKit kit) : base(kit) { }

    //============================================================================================
    // The ground.
    //============================================================================================

    /// <summary>The height the ground knows at a point, or <c>null</c> where nothing covers it.</summary>
    internal double? HeightAt(double latitude, double longitude) =>
        Kit.Ground.HeightAt(latitude, longitude);

    //============================================================================================
    // The feature: one subject, wherever the user is working. Solo refuses.
    //============================================================================================

    /// <summary>
    /// What <c>Re-resolve elevation</c> acts on, and everything the Tools row agrees with about it.
    /// The Map's selection when the Map has one - its own answer, with the count the toolbar shows -
    /// and the picked tracks otherwise; with nothing chosen in either place the window stays greyed
    /// and is never a silent no-op.<para>
    /// Solo refuses before either accent is asked: a verdict on the copy would be about a file the
    /// solo session never writes.
    /// </para></summary>
    public ToolSubject Subject()
    {
        // Solo is checked before either accent, so the refusal wins even when the Map or the
        // workspace has something chosen.
        if (Shell.Solo is not null)
            return new ToolSubject([], false, Strings["Refusal.NotInSolo"]);

        // Only this branch sets OfSelection, so only a Map selection limits the preview to
        // selected points; every other subject acts on whole tracks.
        if (Shell.Accent == SelectionHome.Map && Actionable is { Count: > 0 } tracks)
        {
            // The count is taken after clamping each selection to its track, so the toolbar shows
            // the points the preview will actually visit.
            int points = tracks.Sum(o => o.Selection.ClampedTo(o.Track).Count);
            return new ToolSubject(tracks, true,
                tracks is [var one] ? Strings.Format("Tools.PointsOnTrack", points, one.Name)
                                     : Strings.Format("Tools.PointsOnTracks", points, tracks.Count));
        }

        if (Shell.Accent == SelectionHome.Workspace && Shell.Picked is { Count: > 0 } picked)
            return new ToolSubject(picked.ToArray(), false,
                picked is [var one] ? one.Name : Strings.Format("Tools.Tracks", picked.Count));

        // An empty subject is what greys the window through ResolveRefusal, rather than letting a
        // click do nothing.
        return new ToolSubject([], false, Strings["Tools.Nothing"]);
    }

    /// <summary>Why the elevation window is greyed, or <c>null</c> when it is open. Read from the
    /// Tools row.</summary>
    public string ResolveRefusal()
    {
        if (Shell.Solo is not null)
            return Strings["Refusal.NotInSolo"];

        // With a fetcher but no DEM opening yet, the window stays open, because the download may
        // bring the first tiles.
        if (Kit.Ground.Resolver is null && Fetcher is null)
            return Strings["Refusal.NoDemDeclared"];

        // A null answer is what marks the window as open.
        return Subject().Tracks.Count == 0 ? Strings["Refusal.NothingSelectedHere"] : null;
    }

    //============================================================================================
    // Fill in missing elevation: download the DEM tiles the acting set touches, then preview what
    // sampling them would put where it is unmeasured. Both leave the file as it was - the download
    // writes files under Tiles rather than into a track, and the preview is the answer to Apply.
    // The preview follows as soon as the download arrives rather than a second click later.
    //============================================================================================

    /// <summary>
    /// Where a missing tile is downloaded from, or nothing where it is not allowed to be - the
    /// offline setting, or no URL declared. It is read per click rather than held, so a change in
    /// the settings between two clicks reaches the next download.
    /// </summary>
    private Func<string, CancellationToken, Task<Stream?>>? Fetcher =>
        Shell.Settings.OnlineElevation ? Shell.Options.DemTiles : null;

    /// <summary>
    /// Fill in missing elevation for whatever <see cref="Subject"/> answers: download the tiles the
    /// acting set touches where the declared source offers URLs, then preview. Without a source it
    /// is the local preview; a download that fails or is cancelled ends the command without one.
    /// </summary>
    public async Task ResolveElevation()
    {
        // Subject is read once, so the download and the preview work on the same tracks and the
        // same selection flag even if the accent changes during an await.
        var subject = Subject();
        var acting = subject.Tracks.ToList();

        // Fetcher is read here and not kept, so the offline setting applies from the next click.
        if (Fetcher is { } fetch)
        {
            var tiles = new OnlineTiles(Kit.Ground.TileFolder, fetch);

            // The tiles under the points the ground cannot answer yet, less those already on disk.
            var names = tiles.Missing(OnlineTiles.Under(Unanswered(acting, subject.OfSelection)));

            // When nothing is missing, the preview follows at once; a failed or cancelled download
            // returns before any preview.
            if (names.Count > 0 && !await Fetch(tiles, names)) return;
        }

        // Without a fetcher this is the whole command: a preview from the tiles already on disk.
        PreviewResolving(acting, subject.OfSelection);
    }

    /// <summary>
    /// The acting set's points the ground answers nothing for: unclipped, and - for the selection -
    /// inside it.
    /// </summary>
    private IEnumerable<(double Lat, double Lon)> Unanswered(List<OpenTrack> acting, bool ofSelection) =>
        from open in acting
        let selection = (ofSelection ? open.Selection : Selection.Of(open.Track)).ClampedTo(open.Track)
        from i in selection.Indices
        let p = open.Track[i]
        where Kit.Ground.HeightAt(p.Latitude, p.Longitude) is null
        select (p.Latitude, p.Longitude);

    /// <summary>
    /// Walks the missing tiles one at a time, one request each. <c>true</c> when they all arrived;
    /// <c>false</c> on cancel or failure, after which no preview follows.
    /// </summary>
    private async Task<bool> Fetch(OnlineTiles tiles, IReadOnlyList<string> names)
    {
        // The token source is disposed when this method returns, which is why the failure line
        // below carries no Cancel.
        using var cancel = new CancellationTokenSource();

        // Failure outlives this method: the line and its X stay, and the file was never touched.
        // Cancelling or finishing clears the line it made.
        ElevationFetch? showing = null;

        try
        {
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                // Each tile gets a new line object, so `showing` always holds the latest one, and
                // Finished can tell it apart from a line put up by another run.
                showing = Shell.FetchingElevation = new ElevationFetch(
                    Strings.Format("Resolve.Downloading", i + 1, names.Count),
                    cancel.Cancel);
                Shell.Status = showing.Line;

                // Tiles are fetched one after another, off the calling thread. The token goes to
                // Task.Run as well, so a cancel before the work starts also ends up in the
                // OperationCanceledException branch.
                await Task.Run(() => tiles.Fetch(name, cancel.Token), cancel.Token);
            }

            Log($"re-resolve: {names.Count} elevation {(names.Count == 1 ? "tile" : "tiles")} kept" +
                $" in {tiles.Folder}.");
            Finished(null);
            return true;
        }
        catch (OperationCanceledException)
        {
            Log("re-resolve: download cancelled - nothing changed.");
            Finished(null);
            return false;
        }
        catch (Exception exception)
        {
            // Any other exception ends the walk. Tiles already written stay on disk, and the
            // failure line stays up without an X.
            Log("! re-resolve: elevation download: " + exception.Message);
            Finished(new ElevationFetch(
                Strings.Format("Resolve.DownloadFailed", GpxTool.Providers.Strings.Explaining.Explain(Strings, exception)),
                null));
            return false;
        }

        // Whatever arrived before a failure or a cancel stays on disk, so the ground is told
        // either way.
        void Finished(ElevationFetch? failure)
        {
            // This runs on success, cancel and failure alike, because tiles written before a break
            // are still usable.
            Kit.Ground.TilesArrived();

            // A line another run has put up since is left alone.
            if (Shell.FetchingElevation != showing) return;

            Shell.FetchingElevation = failure;
            // Success and cancel leave an empty status; a failure leaves its own line.
            Shell.Status = failure?.Line ?? "";
        }
    }

    /// <summary>
    /// Samples the ground at every point of the acting set it can read, and hands the preview to
    /// the shell for the Inspector to show. The inspection itself is <see cref="ElevationResolver"/>'s:
    /// this says where to look and keeps the answer it gave.
    /// </summary>
    internal void PreviewResolving(List<OpenTrack> acting, bool ofSelection)
    {
        if (acting.Count == 0) { Log("re-resolve: nothing to re-resolve."); return; }

        // Even after a download, no preview is made if the ground still opens no resolver.
        if (Kit.Ground.Resolver is not { } ground)
        {
            Log("re-resolve: no DEM opens - declare one under [elevation] source in settings.ini.");
            return;
        }

        double threshold = Shell.Settings.ClimbThresholdMetres;
        // A null selection means the whole track. ToList evaluates each preview once, because both
        // the preview and Credit read it.
        var changes = acting.Select(o =>
            (o, ground.Preview(o.Track, ofSelection ? o.Selection : null, threshold))).ToList();

        // The report credits the download service only when one of its tiles answered a point.
        Shell.Resolving = new ElevationPreview(changes, ofSelection,
            Credit: changes.Any(c => c.Item2.Sources.Keys.Any(Kit.Ground.IsOnline)));
        Log("re-resolve: previewing " + string.Join(", ", acting.Select(o => o.Name)) + " - see the Inspector.");
    }

    /// <summary>Writes the previewed elevations back, one undo per track. A preview the user walked
    /// away from is not an edit.</summary>
    public void ApplyResolving()
    {
        if (Shell.Resolving is not { } preview) return;

        // The preview is cleared before the edit, so a second Apply finds nothing and returns.
        Shell.Resolving = null;
        var tracks = preview.Changes.Select(c => c.Track).ToList();
        string what = preview.OfSelection ? "Re-resolved the selection's elevation" : "Re-resolved elevation";

        // Every track is given the same description, and together with the track list this yields
        // one undo per track.
        Edit(tracks, what, tracks.ToDictionary(o => o, _ => what), () =>
        {
            foreach (var (track, change) in preview.Changes)
                ElevationResolver.Apply(track.Track, change);
        });

        // The "kept theirs" clause appears only when at least one point fell outside the DEM.
        Log($"re-resolve: {preview.Changes.Sum(c => c.Change.Resolved)} points took the DEM's height" +
            (preview.Changes.Sum(c => c.Change.Unresolved) is > 0 and var n ? $", {n} outside it kept theirs." : "."));
    }

    /// <summary>Drops the preview without writing anything.</summary>
    public void CancelResolving()
    {
        if (Shell.Resolving is null) return;

        Shell.Resolving = null;
        Log("re-resolve: cancelled - nothing changed.");
    }

    /// <summary>Moves the point to the ground's height where it is, when the ground knows one.</summary>
    internal void Reground(Track track, int index)
    {
        // Where the ground has no height, the point keeps its elevation.
        if (HeightAt(track[index].Latitude, track[index].Longitude) is { } height)
            track.SetElevation(index, height);
    }
}

/// <summary>
/// A preview of re-resolving a track's elevation against the declared ground: per acting track, how
/// many points came from it and how many were outside it (and therefore left as they were). Held by
/// the shell and shown in the <i>Inspector's</i> body. Read-only - it never writes the file; applying
/// writes the previewed elevations back, one undo per track.
/// </summary>
public sealed record ElevationPreview(
    IReadOnlyList<(OpenTrack Track, ElevationChange Change)> Changes, bool OfSelection,
    bool Credit = false)
{
    /// <summary>The previewed elevation of each acting point, in index order - for the profile to
    /// draw over. Null for a track the preview does not hold.</summary>
    public double?[]? ElevationsOf(OpenTrack track) =>
        Changes.FirstOrDefault(c => c.Track == track).Change?.Points
            .Select(p => p.Elevation).ToArray();
}

/// <summary>
/// The line Fill in missing elevation is on while a download is running, and what cancels the
/// run - one object, so no transition can leave the line without its X or the X for a run that has
/// gone.
/// </summary>
public sealed record ElevationFetch(string Line, Action? Cancel);
