using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using System.Collections.ObjectModel;
using GpxTool.Providers.Strings;
using GpxTool.Settings;
using System.Linq;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The working copy of the settings, edited in place and written only on
/// save. Every control the panel offers lands a field here, and
/// <see cref="Write"/> carries the values out without touching the
/// settings that have no control (the library root, say).
///
/// The console checkbox is value-or-default: settings that carried no
/// console value keep carrying none until the box is changed from what the
/// panel opened with, after which the value is written explicitly.
/// </summary>
public sealed class SettingsViewModel
{
    private readonly IStrings _strings;
    public SettingsViewModel(IStrings strings) { _strings = strings; MapSources = []; DemSources = []; }
    public string? Accent { get; set; }
    public decimal? ZoomSpeed { get; set; }
    public bool CollapseStacks { get; set; }
    public bool OnlineElevation { get; set; }
    public bool ShowConsole { get; set; }
    /// <summary>
    /// Loaded is the console value as read, possibly null; Shown is what the box displayed right
    /// after Edit. Write compares against both.
    /// </summary>
    private (bool? Loaded, bool Shown) _console;
    public string? Language { get; set; }
    public decimal? StackRadius { get; set; }
    public decimal? FreehandInterval { get; set; }
    public decimal? FadeNear { get; set; }
    public decimal? FadeFar { get; set; }
    public string? RoutingServer { get; set; }
    public string? RoutingProfile { get; set; }
    public decimal? SnapDistance { get; set; }
    public string? DeviceInbox { get; set; }
    public string? LibraryRoot { get; private set; }

    /// The inbox from its own folder picker. Anything under the library (at
    /// any depth) becomes a relative path; outside it stays absolute.
    public void PickInbox(string folder)
    {
        string? root = LibraryRoot;
        string? relative = root is null ? null : Path.GetRelativePath(root, folder);
        // A folder outside the root comes back as "../…". On Windows, a folder on another drive
        // comes back rooted, so both cases keep the absolute folder. With root /lib, /lib/a/b
        // becomes "a/b" and /data stays "/data".
        DeviceInbox = relative is null || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? folder
            : relative;
    }

    public ObservableCollection<string> MapSources { get; }
    public ObservableCollection<string> DemSources { get; }

    /// Fills the panel from a loaded settings.
    public void Edit(AppSettings settings)
    {
        Accent = settings.Accent;
        // A decimal cast from NaN, infinity or a value beyond decimal's range throws
        // OverflowException.
        ZoomSpeed = (decimal)settings.ZoomSpeed;
        CollapseStacks = settings.CollapseStacks;
        OnlineElevation = settings.OnlineElevation;
        ShowConsole = settings.Console ?? Product.ConsoleByDefault;
        // This is recorded after ShowConsole takes the default, so Shown matches the box as first
        // displayed.
        _console = (settings.Console, ShowConsole);
        Language = settings.Language;
        StackRadius = (decimal)settings.StackRadiusMetres;
        FreehandInterval = (decimal)settings.FreehandIntervalMetres;
        FadeNear = (decimal)settings.FadeNearMetres;
        FadeFar = (decimal)settings.FadeFarMetres;
        RoutingServer = settings.RoutingServer;
        RoutingProfile = settings.RoutingProfile;
        SnapDistance = (decimal)settings.SnapDistanceMetres;
        DeviceInbox = settings.DeviceInbox;
        LibraryRoot = settings.LibraryRoot;
        MapSources.Clear();
        foreach (string source in settings.MapSources)
            MapSources.Add(source);
        DemSources.Clear();
        foreach (string source in settings.DemSources)
            DemSources.Add(source);
    }

    /// The reason the current field values can be refused, or null when
    /// they can be written. <see cref="Write"/> throws it.
    public string? Refusal()
    {
        // Edit must run first. The null-forgiving Trim calls throw on a null field instead of
        // refusing it.
        if (!AppSettings.IsHexColour(Accent!.Trim()))
            return _strings["Refusal.AccentNotHex"];
        // "is not > 0" also refuses null.
        if (ZoomSpeed is not > 0)
            return _strings["Refusal.ZoomSpeedNotPositive"];
        if (StackRadius is null or < 0)
            return _strings["Refusal.StackRadiusNegative"];
        if (FreehandInterval is not > 0)
            return _strings["Refusal.FreehandIntervalNotPositive"];
        // The far distance must be strictly greater than the near one, so 100 and 100 is refused.
        if (FadeNear is null or < 0 || FadeFar is null || FadeFar <= FadeNear)
            return _strings["Refusal.FadeNotAscending"];
        // An empty server is allowed and passes without an address check.
        string? server = RoutingServer!.Trim();
        if (server.Length > 0 && !AppSettings.IsServer(server))
            return _strings["Refusal.RoutingServerNotAnAddress"];
        if (RoutingProfile!.Trim().Length == 0)
            return _strings["Refusal.RoutingProfileEmpty"];
        if (SnapDistance is not > 0)
            return _strings["Refusal.SnapDistanceNotPositive"];
        return null;
    }

    /// Appends, skipping a path already in the list.
    public static void Add(ObservableCollection<string> list, string path)
    {
        // Duplicates are matched ignoring case, and the spelling added first is kept.
        if (!list.Contains(path, StringComparer.OrdinalIgnoreCase))
            list.Add(path);
    }

    /// <c>by</c> places along: -1 up, +1 down; at either end, unmoved.
    public static void Move(ObservableCollection<string> list, string path, int by)
    {
        // IndexOf matches case-sensitively, and an unknown path returns -1 and leaves the list
        // unmoved.
        int from = list.IndexOf(path);
        int to = from + by;
        if (from < 0 || to < 0 || to >= list.Count)
            return;
        list.Move(from, to);
    }

    /// One row per source; a folder lists the map files inside it.
    public IReadOnlyList<SourceRow> Rows(IEnumerable<string> sources) =>
        new List<SourceRow>(sources.Select<string, SourceRow>(source =>
        {
            if (Directory.Exists(source))
            {
                string[] maps;
                // Only the top level of the folder is searched, and names are sorted ignoring
                // case.
                try { maps = Directory.EnumerateFiles(source, "*.mbtiles").Order(StringComparer.OrdinalIgnoreCase).ToArray(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The directory is offered as one bad line carrying the
                    // exception's message.
                    return new SourceRow(source, e.Message, true, true, Array.Empty<SourceRow>());
                }
                return new SourceRow(source, _strings.Format("Settings.MapCount", maps.Length), true, false,
                    new List<SourceRow>(maps.Select(f => new SourceRow(f, "", false, false, Array.Empty<SourceRow>()))));
            }
            if (!File.Exists(source))
                return new SourceRow(source, _strings["Settings.Missing"], true, true, Array.Empty<SourceRow>());
            return new SourceRow(source, Path.GetDirectoryName(source) ?? "", true, false, Array.Empty<SourceRow>());
        }));

    /// Carries the panel's values into a fresh copy of the settings at
    /// <c>path</c> and writes it — every field the panel has no control
    /// for (the library root above all) comes through untouched.
    ///
    /// Throws on a refused field.
    public AppSettings Write(string path)
    {
        // Validation runs before the file is read or written, so a refused field leaves the file
        // untouched.
        if (Refusal() is { } refusal)
            throw new InvalidOperationException(refusal);
        // The settings are reloaded from disk, so every field without a control comes from the
        // file as it is now and not from what Edit saw.
        AppSettings loaded = AppSettings.Load(path);
        AppSettings settings = loaded with
        {
            Accent = Accent!.Trim(),
            ZoomSpeed = (double)ZoomSpeed!.Value,
            CollapseStacks = CollapseStacks,
            OnlineElevation = OnlineElevation,
            Console = ShowConsole == _console.Shown ? _console.Loaded : ShowConsole,
            Language = Language,
            StackRadiusMetres = (double)StackRadius!.Value,
            FreehandIntervalMetres = (double)FreehandInterval!.Value,
            FadeNearMetres = (double)FadeNear!.Value,
            FadeFarMetres = (double)FadeFar!.Value,
            RoutingServer = RoutingServer!.Trim(),
            RoutingProfile = RoutingProfile!.Trim(),
            SnapDistanceMetres = (double)SnapDistance!.Value,
            DeviceInbox = DeviceInbox!.Trim(),
            MapSources = MapSources.ToArray(),
            DemSources = DemSources.ToArray(),
        };
        settings.Save(path);
        return settings;
    }
}
