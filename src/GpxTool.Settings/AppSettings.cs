using System.Globalization;
using GpxTool.Providers.Strings;
using Welviro.Ini;

namespace GpxTool.Settings;

/// <summary>
/// The settings file, <c>settings.ini</c>: what the user chose, read once at start and again when
/// the file is saved. Every value has a default that lets a first run work without a file, so a
/// missing file is no fault; a malformed one is, and is refused with its line rather than half read.
/// </summary>
/// <remarks>
/// <code>
/// [shell]      accent, language, console, variants, library, collapse stacks, stack radius, gesture stack radius
/// [map]        zoom speed, tile cache, source (one line per .mbtiles file or folder)
/// [editing]    freehand interval, fade near, fade far, edit modifier
/// [elevation]  online, slope (breakpoints in %, comma-separated), climb threshold, source (one line per DEM)
/// [routing]    server, profile, snap distance
/// [devices]    inbox
/// </code>
/// </remarks>
public sealed record AppSettings
{
    /// <summary>The selection's colour, <c>#RRGGBB</c>.</summary>
    public string Accent { get; init; } = "#F28C1B";

    /// <summary>How far a wheel notch zooms, as a power of two.</summary>
    public double ZoomSpeed { get; init; } = 0.5;

    /// <summary>Whether the points stacked on one spot move and select together.</summary>
    public bool CollapseStacks { get; init; } = true;

    /// <summary>How close points must be to count as one stack on the map.</summary>
    public double StackRadiusMetres { get; init; } = 2;

    /// <summary>The same for a gesture, wider because a finger or a pointer is less exact than a drawn dot.</summary>
    public double GestureStackRadiusMetres { get; init; } = 8;

    /// <summary>Whether heights may be downloaded where no DEM covers a place; off, so nothing is fetched unasked.</summary>
    public bool OnlineElevation { get; init; }

    /// <summary>Whether the console shows; <c>null</c> leaves it to the build.</summary>
    public bool? Console { get; init; }

    /// <summary>The interface's language by culture name; empty for the platform's.</summary>
    public string Language { get; init; } = "";

    /// <summary>The spacing of the points a freehand stroke lays.</summary>
    public double FreehandIntervalMetres { get; init; } = 10;

    /// <summary>Where the track starts fading away from the caret in solo, and where it has faded out.</summary>
    public double FadeNearMetres { get; init; } = 500;

    /// <summary>
    /// This is where the fade that begins at FadeNearMetres has run out; with the defaults it spans
    /// the 1500 m from 500 to 2000.
    /// </summary>
    public double FadeFarMetres { get; init; } = 2000;

    /// <summary>The BRouter server's address; empty for no routing.</summary>
    public string RoutingServer { get; init; } = "";

    public string RoutingProfile { get; init; } = "trekking";

    /// <summary>How far a route's end may land from the click and still be taken.</summary>
    public double SnapDistanceMetres { get; init; } = 30;

    /// <summary>Where a device's files arrive: relative to the library's root, or a folder of its own.</summary>
    public string DeviceInbox { get; init; } = "inbox";

    /// <summary>The library's folder; <c>null</c> until one is chosen.</summary>
    public string? LibraryRoot { get; init; }

    /// <summary>The <c>.mbtiles</c> files and folders of them the map draws.</summary>
    public IReadOnlyList<string> MapSources { get; init; } = [];

    /// <summary>The <c>.hgt</c> and <c>.vrt</c> files heights and slopes are read from, first first.</summary>
    public IReadOnlyList<string> DemSources { get; init; } = [];

    /// <summary>Where online map tiles and heights are kept between runs.</summary>
    public string TileCacheFolder { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UniGpx", "tiles");

    /// <summary>The slopes, in percent, where one colour band gives way to the next.</summary>
    public IReadOnlyList<double> SlopeBreakpoints { get; init; } = [3, 6, 10, 15, 25];

    /// <summary>The rise a climb must make before it counts, so the noise of a flat track adds nothing.</summary>
    public double ClimbThresholdMetres { get; init; } = 10;

    /// <summary>Whether tracks may have variants at all.</summary>
    public bool Variants { get; init; } = true;

    /// <summary>
    /// When absent from the file, it stays Control.
    /// </summary>
    public EditModifier EditModifier { get; init; } = EditModifier.Control;

    /// <summary>The settings file beside the program, for a run not told of another.</summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "settings.ini");

    /// <summary>The languages a words table ships for.</summary>
    public static IReadOnlyList<string> Languages => ResourceStrings.Languages;

    /// <summary>The inbox as a folder: under <paramref name="root"/> unless it names a folder of its own.</summary>
    public string InboxFolder(string root) => Path.Combine(root, DeviceInbox);

    /// <summary>
    /// Both the short and long forms pass, "#F80" as well as "#FF8800", with letters in either
    /// case.
    /// </summary>
    public static bool IsHexColour(string text) =>
        text.Length is 4 or 7 && text[0] == '#' && text.Skip(1).All(char.IsAsciiHexDigit);

    /// <summary>An address a server can be asked at: http or https, with a host.</summary>
    public static bool IsServer(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0;

    /// <summary>
    /// Reads the file at <paramref name="path"/>, or beside the program when null. What the file
    /// leaves out keeps its default; a line that does not read throws
    /// <see cref="InvalidOperationException"/> naming it.
    /// </summary>
    public static AppSettings Load(string? path)
    {
        // A null path means the file beside the program, not one in the working folder.
        var ini = IniFile.Read(path ?? DefaultPath);
        var defaults = new AppSettings();
        // A key missing from the file falls back to the defaults' value, so each default is
        // written once, in its initialiser. Console has no fallback: when absent it stays null and
        // the build decides. An empty library line reads as no library. Language starts empty, so
        // it is non-empty only when the file has a language line, which gives the refusal below a
        // line to name.
        var settings = new AppSettings
        {
            Accent = ini.Get("shell", "accent") ?? defaults.Accent,
            Language = ini.Get("shell", "language") ?? defaults.Language,
            Console = ini.Flag("shell", "console"),
            Variants = ini.Flag("shell", "variants") ?? defaults.Variants,
            LibraryRoot = ini.Get("shell", "library") is { Length: > 0 } root ? root : null,
            CollapseStacks = ini.Flag("shell", "collapse stacks") ?? defaults.CollapseStacks,
            StackRadiusMetres = ini.Number("shell", "stack radius") ?? defaults.StackRadiusMetres,
            GestureStackRadiusMetres = ini.Number("shell", "gesture stack radius") ?? defaults.GestureStackRadiusMetres,
            ZoomSpeed = ini.Number("map", "zoom speed") ?? defaults.ZoomSpeed,
            TileCacheFolder = ini.Get("map", "tile cache") ?? defaults.TileCacheFolder,
            MapSources = ini.All("map", "source"),
            FreehandIntervalMetres = ini.Number("editing", "freehand interval") ?? defaults.FreehandIntervalMetres,
            FadeNearMetres = ini.Number("editing", "fade near") ?? defaults.FadeNearMetres,
            FadeFarMetres = ini.Number("editing", "fade far") ?? defaults.FadeFarMetres,
            EditModifier = ini.Choice<EditModifier>("editing", "edit modifier") ?? defaults.EditModifier,
            OnlineElevation = ini.Flag("elevation", "online") ?? defaults.OnlineElevation,
            SlopeBreakpoints = ini.Numbers("elevation", "slope") ?? defaults.SlopeBreakpoints,
            ClimbThresholdMetres = ini.Number("elevation", "climb threshold") ?? defaults.ClimbThresholdMetres,
            DemSources = ini.All("elevation", "source"),
            RoutingServer = ini.Get("routing", "server") ?? defaults.RoutingServer,
            RoutingProfile = ini.Get("routing", "profile") ?? defaults.RoutingProfile,
            SnapDistanceMetres = ini.Number("routing", "snap distance") ?? defaults.SnapDistanceMetres,
            DeviceInbox = ini.Get("devices", "inbox") ?? defaults.DeviceInbox,
        };
        // The start takes the language as a culture before anything can catch a bad name.
        if (settings.Language.Length > 0 && !Languages.Contains(settings.Language))
            throw ini.Refusal(ini.Entries("shell", "language").Last(), "one of " + string.Join(", ", Languages));
        return settings;
    }

    /// <summary>Writes every value to <paramref name="path"/>, or beside the program when null.</summary>
    public void Save(string? path)
    {
        // Every value is written, defaults included. The slopes are joined in the invariant
        // culture because a culture that writes 2.5 as "2,5" would split the comma-separated list
        // into more numbers than it holds.
        var ini = new IniFile()
            .Add("shell", "accent", Accent)
            .Add("shell", "language", Language)
            .Add("shell", "console", Console)
            .Add("shell", "variants", Variants)
            .Add("shell", "library", LibraryRoot)
            .Add("shell", "collapse stacks", CollapseStacks)
            .Add("shell", "stack radius", StackRadiusMetres)
            .Add("shell", "gesture stack radius", GestureStackRadiusMetres)
            .Add("map", "zoom speed", ZoomSpeed)
            .Add("map", "tile cache", TileCacheFolder)
            .Add("editing", "freehand interval", FreehandIntervalMetres)
            .Add("editing", "fade near", FadeNearMetres)
            .Add("editing", "fade far", FadeFarMetres)
            .Add("editing", "edit modifier", EditModifier)
            .Add("elevation", "online", OnlineElevation)
            .Add("elevation", "slope", string.Join(", ", SlopeBreakpoints.Select(b => b.ToString(CultureInfo.InvariantCulture))))
            .Add("elevation", "climb threshold", ClimbThresholdMetres)
            .Add("routing", "server", RoutingServer)
            .Add("routing", "profile", RoutingProfile)
            .Add("routing", "snap distance", SnapDistanceMetres)
            .Add("devices", "inbox", DeviceInbox);
        // Sources come after the other values, one line each in list order. For DemSources that
        // order is the order in which heights are looked up.
        foreach (var source in MapSources) ini.Add("map", "source", source);
        foreach (var source in DemSources) ini.Add("elevation", "source", source);
        // Save uses the same default path as Load, so what is saved is what the next Load reads.
        ini.Write(path ?? DefaultPath);
    }
}
