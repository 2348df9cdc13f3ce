// Stands in for Welviro.Crash, the maker's own crash reporting, which is not to be had here: only
// what the program and its crash offer call, written from them. The files it keeps:
// - the open marker (".running"): written at Open, removed by Ended; one left at the next Open is
//   a run that never closed;
// - the crash file (".crash.txt"): written by the hook when an exception ends the process;
// - the report (".report.txt" beside the crash file): the crash or the marker, with the tail of
//   the crashed run's console log, made when the next run asks what is pending and kept until it
//   is sent or discarded. Its first line says which of the two it is.
// Send posts the report as text/plain; the endpoint took it when it answers with a 2xx.
using System.Net.Http;

namespace Welviro.Crash;

/// <summary>What the last run left to report: whether it crashed (or only never closed) and the report file.</summary>
public sealed record PendingReport(bool Caught, string Path);

/// <summary>The crash reporting of one run: its marker, its crash file, and the report the last run left.</summary>
public sealed class CrashReport
{
    private const string Crashed = "The last run crashed.";
    private const string Unclosed = "The last run never closed.";
    private readonly string _crashPath;
    private readonly string _markerPath;
    private readonly string _reportPath;
    private readonly string _run;
    private string? _leftOpen;

    private CrashReport(string crashPath, string markerPath, string run)
    {
        _crashPath = crashPath;
        _markerPath = markerPath;
        _reportPath = Path.ChangeExtension(crashPath, ".report.txt");
        _run = run;
    }

    /// <summary>Keeps the last run's console log as the previous one, so the new run's log starts empty and the old one is still there to report.</summary>
    public static void RotateLog(string log, string previous)
    {
        if (File.Exists(log)) File.Move(log, previous, true);
        // A run that kept no log leaves none: an older one would tell of the wrong run.
        else if (File.Exists(previous)) File.Delete(previous);
    }

    /// <summary>Starts this run's reporting: notes whether the last run left its marker, then lays this run's.</summary>
    public static CrashReport Open(string crashPath, string markerPath, string version, string os)
    {
        var report = new CrashReport(crashPath, markerPath, $"{version} on {os}, started {DateTime.UtcNow:u}");
        if (File.Exists(markerPath)) report._leftOpen = File.ReadAllText(markerPath);
        // A settings file named on the command line may sit in a folder nothing has made yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(markerPath))!);
        File.WriteAllText(markerPath, report._run);
        return report;
    }

    /// <summary>Writes the crash file when an exception ends the process; the marker stays, so the next run knows.</summary>
    public CrashReport Hook()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            File.WriteAllText(_crashPath, $"{_run}, crashed {DateTime.UtcNow:u}{Environment.NewLine}{Environment.NewLine}{e.ExceptionObject}");
        return this;
    }

    /// <summary>A clean end: the marker goes, and with it the next run's suspicion.</summary>
    public void Ended() => File.Delete(_markerPath);

    /// <summary>
    /// The last run's report, made now from its crash file or the marker it left, with the last
    /// <paramref name="lines"/> lines of its console log; or one an earlier run kept unsent.
    /// <c>null</c> when there is nothing to report.
    /// </summary>
    public PendingReport? Pending(string previousLog, int lines)
    {
        string? what = File.Exists(_crashPath) ? Crashed + Environment.NewLine + File.ReadAllText(_crashPath)
            : _leftOpen is not null ? Unclosed + Environment.NewLine + _leftOpen
            : null;
        if (what is not null)
        {
            var tail = File.Exists(previousLog) ? File.ReadLines(previousLog).TakeLast(lines) : [];
            File.WriteAllLines(_reportPath, new[] { what, "", $"--- the last {lines} lines of the console ---" }.Concat(tail));
            File.Delete(_crashPath);
            _leftOpen = null;
        }
        else if (!File.Exists(_reportPath))
        {
            return null;
        }

        return new PendingReport(File.ReadLines(_reportPath).First() == Crashed, _reportPath);
    }

    /// <summary>Deletes the report and whatever it was made from.</summary>
    public void Discard()
    {
        File.Delete(_reportPath);
        File.Delete(_crashPath);
        _leftOpen = null;
    }

    /// <summary>Posts the report; true only when the endpoint took it. Unreachable is a plain false, so the report is kept.</summary>
    public async Task<bool> Send(HttpClient http, Uri endpoint, PendingReport report, CancellationToken cancel)
    {
        try
        {
            using var body = new StringContent(await File.ReadAllTextAsync(report.Path, cancel));
            using var answer = await http.PostAsync(endpoint, body, cancel);
            return answer.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}
