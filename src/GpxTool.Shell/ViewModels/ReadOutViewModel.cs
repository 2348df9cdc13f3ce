using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using GpxTool.Core;
using GpxTool.Providers.History;
using GpxTool.Providers.Library;
using GpxTool.Providers.Map;
using GpxTool.Providers.Strings;
using static System.IO.Path;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The right-hand panel: the inspector, the selection readout, the departure checks, and the
/// history of the file showing — everything the panel says about the file or the selection.
///
/// One function loads the snapshots, and the row context menu and this panel both call it — so
/// the two operations a snapshot offers stay the only two operations either place offers.
///
/// A class with a dependency on the shell, because that is what "extract a service" is not:
/// this moved out of <see cref="ShellViewModel"/> by keeping a reference to it, and the six
/// displays write to <see cref="ShellViewModel.Inspector"/> and friends so they stay where the
/// Inspector binding reads them — any of them on its own would mean declaring the other five.
/// </summary>
public sealed class ReadOutViewModel
{
    private readonly ShellViewModel _shell;
    private readonly EditingSession _editing;
    private readonly Action<string> _log;
    /// <summary>Whether the inspector is on History — a question, because the class must not hold
    /// the compound: the History readout runs git, and pointing at a folder is not asking for
    /// one. Defaulted to true so a caller that never asks behaves as it did; only the shell
    /// asks, and only when the tab came from a click.</summary>
    private readonly Func<bool> _historyShowing;
    /// <summary>Each question asked, so an answer that arrives late cannot say what the
    /// current selection is not the answer to — a counter, because the check needs no more.
    /// Entirely within the shell, and entirely pure.</summary>
    private int _asked;

    /// <summary>Watches the editing session so the panel refreshes itself: a save records nothing
    /// new (the edit and the files went down together), a record none of this knows of.
    /// </summary>
    public ReadOutViewModel(
        ShellViewModel shell,
        EditingSession editing,
        Action<string> log,
        Func<bool>? historyShowing = null)
    {
        _shell = shell;
        _editing = editing;
        _log = log;
        // Without a question to ask, the History tab counts as always showing.
        _historyShowing = historyShowing ?? (() => true);
        // A save or a record re-reads the history only while a file is being shown; with none,
        // nothing is read.
        _editing.Saved += _ => { if (ShowingHistoryOf is { } saved) ShowHistory(saved); };
        _editing.Recorded += _ => { if (ShowingHistoryOf is { } asked) ShowHistory(asked); };
    }

    /// <summary>The shell's strings — the same catalogue, reachable where this reads it.</summary>
    private IStrings Strings => _shell.Strings;

    /// <summary>The file whose history the panel is showing, null when it shows none.
    /// The session listens to it, to refresh when this file is saved or recorded.</summary>
    public string? ShowingHistoryOf { get; private set; }

    // The coordinate reads and the status line — what you get for selecting ------------

    /// <summary>
    /// The selection right, summed over every track that has one — the figures of a track are
    /// what the selection is counted from. Nothing selected says nothing.
    /// </summary>
    public void ShowSelection(IReadOnlyList<OpenTrack> on)
    {
        // Only tracks with a non-empty selection contribute their figures.
        var picked = on.Where(o => !o.Selection.IsEmpty).Select(o => o.SelectionFigures).ToList();
        // With no selection anywhere, the right-hand status is cleared.
        if (picked.Count == 0) { _shell.StatusRight = ""; return; }
        var culture = CultureInfo.CurrentCulture;
        // The count is a sum of the figures — how many points the selection stands on.
        _shell.StatusRight = Strings.Format("StatusBar.Selection",
            picked.Sum(f => f.Points),
            (picked.Sum(f => f.Distance) / 1000).ToString("F2", culture),
            picked.Sum(f => f.Ascent).ToString("F0", culture));
    }

    // The inspector ---------------------------------------------------------------

    /// <summary>Your click on the chart: one row describes itself, more say how many.</summary>
    public void Inspect(IReadOnlyList<LibraryNode> picked)
    {
        // Matches exactly one node; zero or several go to Several, and zero clears the panel.
        if (picked is not [var only])
        {
            Several(picked.Count, picked.Select(n => n.Name));
            return;
        }
        Inspect(only);
    }

    /// <summary>Your click on the checkbox: one track describes itself, more don't.</summary>
    public void Inspect(IReadOnlyList<OpenTrack> picked)
    {
        // Exactly one track talks. No track he named is the same as him naming more than one,
        // because he named something the inspector can't read in the time.
        if (picked is not [var only])
        {
            Several(picked.Count, picked.Select(t => t.Name));
            return;
        }
        Inspect(only);
    }

    // More than one — "several", not nothing -------------------------------------

    /// <summary>
    /// More than one — said how many, rather than read out as though one of them were the
    /// whole click. What is here is their names: the rows are where you choose which to read.
    /// </summary>
    private void Several(int count, IEnumerable<string> names)
    {
        // No file any more — the inspector is not showing one, so a History tab would be a
        // screen of git operating on a file that is not one.
        ShowingHistoryOf = null;
        // An empty pick clears the inspector and the versions outright, with no message.
        if (count == 0)
        {
            _shell.Inspector = "";
            _shell.Versions = [];
            _shell.VersionsMessage = "";
            return;
        }
        _shell.Inspector = string.Join(Environment.NewLine,
            new[] { Strings.Format("Inspector.Several", count), "" }.Concat(names));
        Say("Inspector.HistoryOne");
    }

    /// <summary>Your single selection, read off the shape.</summary>
    public void Inspect(LibraryNode? node)
    {
        var file = node?.File;
        if (file is null)
        {
            _shell.Inspector = node?.Name ?? "";
            // A folder has no history: the last file's rows go, and an answer still on its way
            // for it is not the answer to this.
            ShowingHistoryOf = null;
            // Bumping the counter makes any history read still running discard its answer.
            _asked++;
            Say("Inspector.HistoryOne");
            return;
        }
        // The size, and what is in it — what the acceptance test reads off the screen.
        var lines = new List<string>
        {
            file.Name,
            file.RelativePath,
            "",
            Strings.Format("Inspector.Kind", Strings[file.Kind switch
            {
                LibraryFileKind.Track    => "Inspector.Kind.Track",
                LibraryFileKind.Waypoints => "Inspector.Kind.Waypoints",
                LibraryFileKind.Empty => "Inspector.Kind.Empty",
                LibraryFileKind.Map => "Inspector.Kind.Map",
                _ => "Inspector.Kind.Unreadable",
            }]),
            Strings.Format("Inspector.Size", $"{file.Bytes / 1024.0:F1}"),
            Strings.Format("Inspector.Modified", $"{file.Modified.LocalDateTime:yyyy-MM-dd HH:mm}"),
        };
        // A map file lists its coverage and zoom levels in place of the laid-out line.
        if (file.Kind == LibraryFileKind.Map) lines.AddRange(Covers(file.Path));
        else lines.Add(Strings[file.IsFormatted ? "Inspector.LaidOutYes" : "Inspector.LaidOutNo"]);
        if (file.Problem is { } bad)
            lines.Add(Strings.Format("Inspector.FileProblem", Explaining.Explain(Strings, bad)));
        if (file.Kind == LibraryFileKind.Empty) lines.Add(Strings["Inspector.NothingInIt"]);
        if (file.Waypoints > 0) lines.Add(Strings.Format("Inspector.Waypoints", file.Waypoints));
        if (file.IsCompound) lines.Add(Strings["Field.Compound"]);
        foreach (var figures in file.Tracks)
            lines.AddRange(new[] { "", Describe(figures.Name, figures.Points, figures.Figures) });
        _shell.Inspector = string.Join("\n", lines);
        _shell.Status = file.RelativePath;

        // The history is read here, as every other file is when it is selected — a
        // USB drive has no repository, and reaching for one there is not reading it.
        if (node!.Device is not null)
        {
            ShowingHistoryOf = null;
            Say("Inspector.OnTheDevice");
            return;
        }
        ShowHistory(file.Path);
    }

    /// <summary>Each snapshot as a row: when, what it was, how big it was and the taste of it.</summary>
    public static IReadOnlyList<VersionRow> Rows(
        string path,
        IEnumerable<TrackVersion> versions,
        string unsavedMark = "")
    {
        var rows = new List<VersionRow>();
        // A move between folders is recorded here too, so the history follows its track —
        // but it did not change what it holds, they are the same track, and a row that says
        // as much tells you nothing the figures of the rows around it did not.
        rows.AddRange(versions.Where(v => !v.Moved)
            .Select(v => new VersionRow(path, v, v.Unsaved ? unsavedMark : "")));
        return [.. rows];
    }

    /// <summary>Shows the question as an answer already given — the inspector never sits blank.</summary>
    private void Say(string key)
    {
        _shell.Versions = [];
        _shell.VersionsMessage = Strings[key];
    }

    /// <summary>What the interchange says the map covers, and the zoom levels it has: all the
    /// atlas can answer the inspector with — it never opens the database.</summary>
    private IEnumerable<string> Covers(string path)
    {
        try
        {
            // Any failure reading the map becomes one problem line, so the rest of the inspector
            // still shows.
            var covered = MapSources.CoverageOf(path);
            return
            [
                Strings.Format("Inspector.Coverage",
                    $"{covered.South:F3}, {covered.West:F3}", $"{covered.North:F3}, {covered.East:F3}"),
                Strings.Format("Inspector.Levels",
                    string.Join(", ", MapSources.Levels(path))),
            ];
        }
        catch (Exception error)
            { return [Strings.Format("Inspector.FileProblem", Explaining.Explain(Strings, error))]; }
    }

    public void Inspect(OpenTrack open)
    {
        // A null track reads as an empty pick and clears the panel.
        if (open is null) { Several(0, []); return; }
        // Every figure a screenshot of two tools gets compared by: own and whole,
        // points and distance — the climb, which no exchange format carries, and
        // the extremes — MinElevation/MaxElevation, the same own-and-whole pair.
        var selection = open.SelectionFigures;
        var whole = open.Figures;
        _shell.Inspector = string.Join("\n",
            open.Name,
            open.Path,
            "",
            Strings.Format("Inspector.Visible", Strings[open.Visible ? "Inspector.Yes" : "Inspector.No"]),
            Strings.Format("Inspector.Locked", Strings[open.Locked ? "Inspector.Yes" : "Inspector.No"]),
            "",
            open.Selection.IsEmpty
                ? Strings["Inspector.SelectionNone"]   // no range means whole-track figures,
                                                       // and these would be the same lines twice
                : Strings.Format("Inspector.Selection", open.Selection,
                    selection.Points, $"{selection.Distance / 1000:F2}", $"{selection.Ascent:F0}"),
            "",
            Describe(open.Track.Name, open.Track.Count, whole));
        _shell.Status = open.Name;
        ShowHistory(open.Path);
    }

    /// <summary>One waypoint, read off where it stands — and whose history it shares. Asking
    /// which of a file's waypoints the inspector is showing is a question of the index alone.
    /// </summary>
    public void Inspect(WaypointRow row)
    {
        // A row can outlive a shrink of its collection; a stale index shows nothing and leaves the
        // panel as it was.
        if (row.Index >= row.File.Count) return;
        var point = row.Waypoint;
        var culture = CultureInfo.CurrentCulture;
        var lines = new[]
        {
            Strings.Format("Inspector.WaypointAt",
                point.Latitude.ToString("F6", culture), point.Longitude.ToString("F6", culture)),
        }.ToList();
        if (point.Elevation is { } elevation)
            lines.Add(Strings.Format("Inspector.WaypointElevation", elevation.ToString("F0", culture)));
        if (point.Time is { } time)
            lines.Add(Strings.Format("Inspector.WaypointTime", $"{time.LocalDateTime:yyyy-MM-dd HH:mm}"));
        _shell.Inspector = string.Join("\n", lines);
        _shell.Status = point.Name ?? Strings["Inspector.Unnamed"];
        // A waypoint has no history of its own; the panel shows its file's history.
        ShowHistory(row.File.Path);
    }

    private string Describe(string? name, int points, TrackFigures figures) =>
        string.Join("\n",
            Strings.Format("Inspector.Track", name ?? Strings["Inspector.Unnamed"]),
            Strings.Format("Inspector.Points", points),
            Strings.Format("Inspector.Distance", $"{figures.Distance / 1000:F2}"),
            Strings.Format("Inspector.Climb", $"{figures.Ascent:F0}", $"{figures.Descent:F0}"),
            Strings.Format("Inspector.Elevation", $"{figures.MinElevation:F0}", $"{figures.MaxElevation:F0}"),
            Strings.Format("Inspector.Threshold", $"{_shell.Settings.ClimbThresholdMetres:F0}")
                + (figures.PointsWithoutElevation > 0
                    ? "\n" + Strings.Format("Inspector.NoHeight", figures.PointsWithoutElevation)
                    : ""));

    // The history of a file: the versions, read off git -------------------------

    /// <summary>
    /// Remembers what the inspector is showing, and shows that file's history. The read runs
    /// off the UI thread, and returns to it — a large repository's first read builds its index,
    /// seconds at most, and the inspector must not freeze while it does.
    /// </summary>
    public void ShowHistory(string path)
    {
        // Recorded before the tab check, so the save and record handlers, and a later switch to
        // the tab, know which file to read.
        ShowingHistoryOf = path;
        // The History tab is not showing — remember the file, and read nothing.
        if (!_historyShowing()) return;
        // Without a repository, the panel shows a message instead of an empty list.
        if (_editing.History is null) { Say("Inspector.NoHistory"); return; }
        // The dispatcher, repository and unsaved mark are all taken on the UI thread, before the
        // background read starts.
        var post = Dispatcher.UIThread;
        var repository = _editing.History;
        var unsavedMark = Strings["Version.UnsavedMark"];
        // This read's ticket: any later question increments the counter, and this answer is then
        // dropped.
        var mine = ++_asked;
        // Shown until the answer lands, so the panel never sits blank while git reads.
        Say("Inspector.HistoryLoading");
        _ = Task.Run(() =>
        {
            try
            {
                // Both the git read and the row building run on the thread pool; only the results
                // are posted back.
                var rows = Rows(path, repository.Versions(path), unsavedMark);
                post.Post(() =>
                {
                    if (_asked != mine) return;   // something else was asked in the meantime
                    _shell.Versions = rows;
                    _shell.VersionsMessage = rows.Count == 0 ? Strings["Inspector.NoVersionsYet"] : "";
                });
            }
            catch (Exception e)
            {
                post.Post(() =>
                {
                    // A failure from a superseded question is dropped too, so it cannot clear a
                    // newer answer.
                    if (_asked != mine) return;
                    _shell.Versions = [];
                    _shell.VersionsMessage = "";
                    // On failure the panel empties without a message, and the error goes to the
                    // log with the file name only.
                    _log("! history for " + GetFileName(path) + ": " + e.Message);
                });
            }
        });
    }
}
