using System.Globalization;

using GpxTool.Settings;

using Welviro.Crash;

namespace GpxTool.Shell;

/// <summary>
/// Everything the shell may be told to do, with the decisions about the command line kept
/// somewhere a test can reach; <see cref="Program"/> cannot be, because Avalonia will not
/// start there.
/// </summary>
public sealed record ShellOptions(string? SettingsPath = null, string? OpenOnStart = null, bool WatchLibrary = true, Func<IEnumerable<string>>? Drives = null, string? TileAgent = null, Func<string, CancellationToken, Task<Stream?>>? DemTiles = null, CrashReport? Crashes = null, string? ConsoleLog = null, CultureInfo? Culture = null)
{
    /// <summary>Where the command line said to look rather than in the app's own folder, for a copy's settings that a .cmd sets up.</summary>
    public string? SettingsPath { get; init; } = SettingsPath;

    /// <summary>A file to browse straight away rather than an empty session.</summary>
    public string? OpenOnStart { get; init; } = OpenOnStart;

    /// <summary>Whether the library's folder should be watched at all; off for a head that wants no background work.</summary>
    public bool WatchLibrary { get; init; } = WatchLibrary;

    /// <summary>The volumes to browse; <c>null</c> reads the machine's own, and a test gives it a folder that is not on the one being tested.</summary>
    public Func<IEnumerable<string>>? Drives { get; init; } = Drives;

    /// <summary>Identifies us to tile servers, extended with how to reach whoever runs this build; <c>null</c> sends just the product name.</summary>
    public string? TileAgent { get; init; } = TileAgent;

    /// <summary>Where elevation is taken from; <c>null</c> uses the world's terrain. For a place off it, and for a test.</summary>
    public Func<string, CancellationToken, Task<Stream?>>? DemTiles { get; init; } = DemTiles;

    /// <summary>Where a crash is written and where notices go; <c>null</c> when the process runs without crash reporting installed.</summary>
    public CrashReport? Crashes { get; init; } = Crashes;

    /// <summary>The console's copy, for the shell to clean up at exit; <c>null</c> where no console is kept.</summary>
    public string? ConsoleLog { get; init; } = ConsoleLog;

    /// <summary>The interface's language, <c>null</c> for the platform's; the settings' own record so a launch and a header change agree.</summary>
    public CultureInfo? Culture { get; init; } = Culture;

    /// <summary>
    /// Reads the command line. The second value is the fault when <c>--settings</c> is left
    /// without its operand: falling back to the settings file instead would put a developer
    /// looking at their real one while believing they were away from it.
    /// </summary>
    public static (ShellOptions? Options, string? Fault) Parse(string[] args)
    {
        // Only the first --settings counts.
        var at = Array.IndexOf(args, "--settings");
        // The flag is the last argument, so it has no operand.
        if (at >= 0 && at + 1 >= args.Length)
        {
            return (null, "--settings needs a path after it. Refusing rather than falling back to the settings file in daily use, which is what this flag exists to avoid.");
        }

        var settings = at >= 0 ? args[at + 1] : null;
        // The operand of --settings is skipped, so a settings path ending in .gpx is never taken
        // as the track. For ["--settings", "a.gpx", "b.gpx"], settings is a.gpx and the track is
        // b.gpx; the first match wins, in any letter case.
        var track = args.Where((_, i) => at < 0 || i != at + 1).FirstOrDefault(a => a.EndsWith(".gpx", StringComparison.OrdinalIgnoreCase));
        // Everything else keeps its default, including watching the library.
        return (new ShellOptions(settings, track), null);
    }

    /// <summary>Where state lives when the command line names the plan and not each file: beside it, for one folder per product.</summary>
    public string? StatePath => Beside(".state.ini");

    /// <summary>Where the described keys rest, beside the settings file like the state.</summary>
    public string? KeysPath => Beside(".keys.ini");

    /// <summary>Where a crash's detail is written, beside the settings file for a separate copy's region, and where it stands without one: a crash that writes nothing is no help to anyone.</summary>
    public string? CrashPath => BesideAny(".crash.txt");

    /// <summary>The open marker, in the same two places: beside the plan where it names one, in the app's folder where it does not.</summary>
    public string? MarkerPath => BesideAny(".running");

    /// <summary>
    /// Always has a path, even without --settings, so the console is kept in either case.
    /// </summary>
    public string? ConsoleLogPath => BesideAny(".console.log");

    public string? PreviousConsoleLogPath => BesideAny(".console.previous.log");

    /// <summary>
    /// Without --settings the state and keys get no path at all, rather than one beside the default
    /// file.
    /// </summary>
    private string? Beside(string suffix) => SettingsPath is null ? null : BesideAny(suffix);

    private string BesideAny(string suffix)
    {
        var settings = SettingsPath ?? AppSettings.DefaultPath;
        // The folder comes from the full path, so a relative operand resolves against the working
        // directory. The name keeps only its stem: "cfg/trip.ini" run from /home/u gives
        // /home/u/cfg/trip.crash.txt.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settings))!, Path.GetFileNameWithoutExtension(settings) + suffix);
    }
}
