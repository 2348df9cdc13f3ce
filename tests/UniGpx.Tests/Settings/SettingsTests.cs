/*
 * Saves and reloads AppSettings, ShellState and key bindings in the test's own temporary folder,
 * and checks that malformed files are refused naming their line. It also drives SettingsViewModel:
 * Edit loads settings into the panel, Refusal reports a bad value, and Write saves while keeping
 * fields the panel has no control for. The last test watches the file with SettingsWatcher: the
 * program's own save raises nothing, and an unreadable outside edit is logged but not applied.
 */
using System.Globalization;
using GpxTool.Providers.Strings;
using GpxTool.Settings;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Settings;

public sealed class SettingsTests : TempFolder
{
    /// <summary>
    /// Invariant-culture strings, used to look up the expected refusal texts by key.
    /// </summary>
    private readonly IStrings _strings = new ResourceStrings(CultureInfo.InvariantCulture);

    [Fact]
    public void EveryFieldSurvivesASave()
    {
        // Every field is given a value, including paths holding commas and spaces, so a field that
        // is lost or split on reading fails the comparison.
        var chosen = new AppSettings
        {
            Accent = "#3D8BFD", ZoomSpeed = 0.75, CollapseStacks = false, StackRadiusMetres = 1.5,
            GestureStackRadiusMetres = 12, OnlineElevation = true, Console = false, Language = "en",
            FreehandIntervalMetres = 4, FadeNearMetres = 100, FadeFarMetres = 900,
            RoutingServer = "http://127.0.0.1:17777/brouter", RoutingProfile = "hiking-mountain",
            SnapDistanceMetres = 45, DeviceInbox = "/media/gps/in", LibraryRoot = "/home/me/tracks, all",
            MapSources = ["/maps/a.mbtiles", "/maps"], DemSources = ["/dem/N45E006.hgt"],
            TileCacheFolder = "/cache", SlopeBreakpoints = [5, 12.5], ClimbThresholdMetres = 8,
            Variants = false, EditModifier = EditModifier.Alt,
        };
        chosen.Save(At("settings.ini"));
        var read = AppSettings.Load(At("settings.ini"));

        // The collection members are copied back from chosen so the record comparison covers the
        // other fields; the three collections are then compared element by element.
        Assert.Equal(chosen, read with { MapSources = chosen.MapSources, DemSources = chosen.DemSources, SlopeBreakpoints = chosen.SlopeBreakpoints });
        Assert.Equal(chosen.MapSources, read.MapSources);
        Assert.Equal(chosen.DemSources, read.DemSources);
        Assert.Equal(chosen.SlopeBreakpoints, read.SlopeBreakpoints);
    }

    [Theory]
    [InlineData("[map]\n\nzoom speed = 0,5", "line 3")]
    [InlineData("[shell]\nlanguage = xx-none", "line 2")]
    public void AMalformedFileIsRefusedNamingItsLine(string text, string line)
    {
        System.IO.File.WriteAllText(At("bad.ini"), text);
        var refusal = Assert.Throws<InvalidOperationException>(() => AppSettings.Load(At("bad.ini")));
        Assert.Contains(line, refusal.Message);
    }

    [Fact]
    public void TheKeyboardMapRefusesACommandItDoesNotHave()
    {
        System.IO.File.WriteAllText(At("keys.ini"), "[keys]\nfile.save =\nfile.sav = Ctrl+S");
        Assert.Contains("line 3", Assert.Throws<InvalidOperationException>(() => KeyBindings.Load(At("keys.ini"))).Message);
    }

    [Fact]
    public void TheWindowsStateSurvivesASave()
    {
        // Loading a state file that does not exist gives an empty state rather than an error.
        var first = ShellState.Load(At("none.state.ini"));
        Assert.Empty(first.Tracks);
        Assert.Null(first.MapX);

        var left = new ShellState
        {
            Maximized = false, Width = 1280, Height = 800.5, LeftColumn = 310, RightColumn = 290,
            WorkspaceHeight = 220, ConsoleHeight = 140, MapX = 712345.25, MapY = 5712345.5, MapResolution = 9.55,
            Tracks = [new("/lib/alps, day 1.gpx", true, false), new("/lib/b.gpx", false, true)],
            Layers = [new("slope", true, 60, false), new("/maps/a, b.mbtiles", false, 100, true)],
            WaypointFiles = [new("/lib/huts.gpx", true, true)],
            DefaultWaypointFile = "/lib/huts.gpx",
        };
        left.Save(At("settings.state.ini"));
        var read = ShellState.Load(At("settings.state.ini"));

        Assert.Equal(left, read with { Tracks = left.Tracks, Layers = left.Layers, WaypointFiles = left.WaypointFiles });
        Assert.Equal(left.Tracks, read.Tracks);
        Assert.Equal(left.Layers, read.Layers);
        Assert.Equal(left.WaypointFiles, read.WaypointFiles);
    }

    [Fact]
    public void ThePanelRefusesBadValuesWithTheirReason()
    {
        var model = new SettingsViewModel(_strings);
        model.Edit(new AppSettings());
        Assert.Null(model.Refusal());

        // Each case starts from fresh defaults, so only the one spoilt value can cause the
        // refusal.
        void Refused(Action spoil, string key)
        {
            model.Edit(new AppSettings());
            spoil();
            Assert.Equal(_strings[key], model.Refusal());
        }

        Refused(() => model.ZoomSpeed = 0, "Refusal.ZoomSpeedNotPositive");
        Refused(() => model.StackRadius = -1, "Refusal.StackRadiusNegative");
        Refused(() => model.FreehandInterval = null, "Refusal.FreehandIntervalNotPositive");
        Refused(() => model.FadeFar = model.FadeNear, "Refusal.FadeNotAscending");
        Refused(() => model.RoutingServer = "nas:17777/brouter", "Refusal.RoutingServerNotAnAddress");
        Refused(() => model.RoutingProfile = " ", "Refusal.RoutingProfileEmpty");
        Refused(() => model.SnapDistance = 0, "Refusal.SnapDistanceNotPositive");
        // The last case leaves the panel refused, so Write throws before any file is created.
        Assert.Throws<InvalidOperationException>(() => model.Write(At("settings.ini")));
        Assert.False(System.IO.File.Exists(At("settings.ini")));
    }

    [Fact]
    public void WritingThePanelKeepsWhatItHasNoControlFor()
    {
        var path = At("settings.ini");
        var before = new AppSettings
        {
            LibraryRoot = "/home/me/tracks", TileCacheFolder = "/cache", Variants = false,
            ClimbThresholdMetres = 9, EditModifier = EditModifier.Shift, SlopeBreakpoints = [4, 8],
        };
        before.Save(path);

        var model = new SettingsViewModel(_strings);
        // PickInbox takes a folder under the library root and saves it relative to that root, as
        // "from gps".
        model.Edit(AppSettings.Load(path));
        model.ZoomSpeed = 1.25m;
        model.PickInbox("/home/me/tracks/from gps");
        var written = model.Write(path);
        var read = AppSettings.Load(path);

        Assert.Equal(1.25, read.ZoomSpeed);
        Assert.Equal("from gps", read.DeviceInbox);
        Assert.Equal(("/home/me/tracks", "/cache", false, 9.0, EditModifier.Shift), (read.LibraryRoot, read.TileCacheFolder, read.Variants, read.ClimbThresholdMetres, read.EditModifier));
        Assert.Equal([4, 8], read.SlopeBreakpoints);
        // The console was never set and the box was not touched: it stays the build's to decide.
        Assert.Null(read.Console);
        // Write returns the settings it saved, and their accent must match the one read back.
        Assert.Equal(written.Accent, read.Accent);
    }

    [Fact]
    public async Task TheProgramsOwnSaveIsNoNewsAndAnOutsideEditThatDoesNotReadKeepsTheSettingsInUse()
    {
        var path = At("settings.ini");
        new AppSettings().Save(path);
        var applied = new List<AppSettings>();
        var log = new List<string>();
        // Work runs inline, and both callbacks lock because the watcher may call them off the
        // test's thread.
        using var watcher = new SettingsWatcher(path, run => run(), s => { lock (applied) applied.Add(s); }, l => { lock (log) log.Add(l); });

        // The program's own save is no news.
        new AppSettings { ZoomSpeed = 2 }.Save(path);
        // A fixed wait gives the watcher time to react; an empty list afterwards shows the
        // program's own save raised nothing.
        await Task.Delay(800);
        Assert.Empty(applied);

        System.IO.File.WriteAllText(path, "[map]\nzoom speed = three\n");
        await Until(() => log.Count == 2);
        Assert.StartsWith("! ", log[0]);
        Assert.Contains("line 2", log[0]);
        Assert.Empty(applied);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms for up to 10 seconds, then asserts, so a condition that never holds
        // fails instead of hanging.
        for (var waited = 0; !done() && waited < 10_000; waited += 50) await Task.Delay(50);
        Assert.True(done());
    }
}
