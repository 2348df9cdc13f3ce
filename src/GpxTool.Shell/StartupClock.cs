using System.Diagnostics;

namespace GpxTool.Shell;

/// <summary>
/// Laps the start-up of a machine that cannot show this one's, where a number becomes the
/// first quotable proof of a problem. Reported on the console: it is what someone launching
/// from a command line sees, and writing where nobody is watching is what this stopped doing.
/// </summary>
public sealed class StartupClock
{
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly long _before;
    private long _last;
    private readonly List<(string Stage, long Ms)> _laps = [];

    public StartupClock()
    {
        // Before the runtime and the window: the number that decides whether this
        // machine is usable, and one a stopwatch started in Main can never show.
        using var process = Process.GetCurrentProcess();
        // The milliseconds between the process starting and this clock being built.
        _before = (long)(DateTime.Now - process.StartTime).TotalMilliseconds;
    }

    public void Lap(string stage)
    {
        var now = _watch.ElapsedMilliseconds;
        // Each lap holds only the time since the previous lap, or since construction for the
        // first.
        _laps.Add((stage, now - _last));
        _last = now;
    }

    /// <summary>
    /// The total adds the time before construction. With 800 ms before and 1500 ms on the watch, it
    /// reads "started in 2.3 s".
    /// </summary>
    public string Report() => $"started in {(_before + _watch.ElapsedMilliseconds) / 1000.0:F1} s: runtime {_before} ms, " +
                              string.Join(", ", _laps.Select(l => $"{l.Stage} {l.Ms} ms"));
}
