using System.Globalization;
using Welviro.Ini;

namespace GpxTool.Settings;

/// <summary>An open track as it was left: shown or hidden, locked or not.</summary>
public sealed record OpenTrackState(string Path, bool Visible, bool Locked);

/// <summary>A map layer as it was left; a removed one is kept so that it stays removed.</summary>
public sealed record MapLayerState(string Id, bool Visible, int Opacity, bool Removed);

/// <summary>An open waypoint file as it was left.</summary>
public sealed record WaypointFileState(string Path, bool Visible, bool Locked);

/// <summary>
/// How the window was left - its size, its columns, the map's view, what was open - written at
/// close beside the settings (<c>.state.ini</c>) and read at the next start. Kept apart from the
/// settings because nobody edits it: the program does, every time it closes.
/// </summary>
/// <remarks>
/// The lists are one line each, the path or id last because it may hold commas:
/// <c>track = visible, locked, path</c>, <c>waypoints = visible, locked, path</c>,
/// <c>layer = visible, opacity, removed, id</c>.
/// </remarks>
public sealed record ShellState
{
    public bool Maximized { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public double LeftColumn { get; init; }
    public double RightColumn { get; init; }
    public double WorkspaceHeight { get; init; }
    public double ConsoleHeight { get; init; }

    /// <summary>The map's centre and resolution; <c>null</c> before a window has closed once.</summary>
    public double? MapX { get; init; }
    public double? MapY { get; init; }
    public double? MapResolution { get; init; }

    public IReadOnlyList<OpenTrackState> Tracks { get; init; } = [];

    /// <summary>The layer stack top-down, then the removed layers.</summary>
    public IReadOnlyList<MapLayerState> Layers { get; init; } = [];
    public IReadOnlyList<WaypointFileState> WaypointFiles { get; init; } = [];

    /// <summary>The file new waypoints go to.</summary>
    public string? DefaultWaypointFile { get; init; }

    /// <summary>Beside the settings file the program uses when it is told of none.</summary>
    public static string DefaultPath => Path.ChangeExtension(AppSettings.DefaultPath, ".state.ini");

    /// <summary>Reads the state at <paramref name="path"/>, or the default one when null; no file is a first start.</summary>
    public static ShellState Load(string? path)
    {
        var ini = IniFile.Read(path ?? DefaultPath);
        return new ShellState
        {
            Maximized = ini.Flag("window", "maximized") ?? false,
            Width = ini.Number("window", "width") ?? 0,
            Height = ini.Number("window", "height") ?? 0,
            LeftColumn = ini.Number("window", "left column") ?? 0,
            RightColumn = ini.Number("window", "right column") ?? 0,
            WorkspaceHeight = ini.Number("window", "workspace height") ?? 0,
            ConsoleHeight = ini.Number("window", "console height") ?? 0,
            MapX = ini.Number("map", "x"),
            MapY = ini.Number("map", "y"),
            MapResolution = ini.Number("map", "resolution"),
            Tracks = Rows(ini, "open", "track", 3, f => new OpenTrackState(f[2], Flag(f[0]), Flag(f[1]))),
            WaypointFiles = Rows(ini, "open", "waypoints", 3, f => new WaypointFileState(f[2], Flag(f[0]), Flag(f[1]))),
            Layers = Rows(ini, "layers", "layer", 4, f => new MapLayerState(f[3], Flag(f[0]), int.Parse(f[1], CultureInfo.InvariantCulture), Flag(f[2]))),
            DefaultWaypointFile = ini.Get("open", "default waypoints"),
        };
    }

    /// <summary>Writes the state to <paramref name="path"/>, or the default one when null.</summary>
    public void Save(string? path)
    {
        var ini = new IniFile()
            .Add("window", "maximized", Maximized)
            .Add("window", "width", Width)
            .Add("window", "height", Height)
            .Add("window", "left column", LeftColumn)
            .Add("window", "right column", RightColumn)
            .Add("window", "workspace height", WorkspaceHeight)
            .Add("window", "console height", ConsoleHeight)
            .Add("map", "x", MapX)
            .Add("map", "y", MapY)
            .Add("map", "resolution", MapResolution)
            .Add("open", "default waypoints", DefaultWaypointFile);
        foreach (var t in Tracks) ini.Add("open", "track", $"{Word(t.Visible)}, {Word(t.Locked)}, {t.Path}");
        foreach (var w in WaypointFiles) ini.Add("open", "waypoints", $"{Word(w.Visible)}, {Word(w.Locked)}, {w.Path}");
        foreach (var l in Layers) ini.Add("layers", "layer", $"{Word(l.Visible)}, {l.Opacity}, {Word(l.Removed)}, {l.Id}");
        ini.Write(path ?? DefaultPath);
    }

    private static string Word(bool flag) => flag ? "true" : "false";

    private static bool Flag(string text) => bool.Parse(text);

    /// <summary>One record per line of <paramref name="key"/>: the path or id, last, is taken whole.</summary>
    private static T[] Rows<T>(IniFile ini, string section, string key, int fields, Func<string[], T> make) =>
        ini.Entries(section, key).Select(entry =>
        {
            var parts = entry.Value.Split(',', fields, StringSplitOptions.TrimEntries);
            try
            {
                return parts.Length == fields ? make(parts) : throw new FormatException();
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                throw ini.Refusal(entry, $"{fields - 1} values and a path");
            }
        }).ToArray();
}
