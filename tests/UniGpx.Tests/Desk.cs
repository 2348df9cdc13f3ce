using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using GpxTool.Shell;
using GpxTool.Shell.ViewModels;

[assembly: AvaloniaTestApplication(typeof(GpxTool.Tests.Desk))]

namespace GpxTool.Tests;

/// <summary>
/// A settings file, the library folder it names, and the window over them, started the way the
/// user starts the program with <c>--settings</c>: the job tests drive the window's own parts.
/// </summary>
public sealed class Desk : IDisposable
{
    /// <summary>
    /// The assembly's AvaloniaTestApplication attribute calls this to build the headless app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public Desk(string settings = "")
    {
        Folder = Directory.CreateTempSubdirectory("unigpx-").FullName;
        Directory.CreateDirectory(Library);
        // The extra settings follow the library line inside the same [shell] section unless they
        // open another section.
        File.WriteAllText(SettingsPath, $"[shell]\nlibrary = {Library}\n{settings}");
    }

    public string Folder { get; }
    public string Library => Path.Combine(Folder, "library");
    public string SettingsPath => Path.Combine(Folder, "settings.ini");

    /// <summary>What the start adds to the command line's options, as <c>Program</c> and <c>App</c> add theirs (the crash report, the console's file, the drives, a DEM tile fetch, a tile agent).</summary>
    public Func<ShellOptions, ShellOptions> With { get; set; } = options => options;

    public MainWindow Window { get; private set; } = null!;
    public ShellViewModel Shell => (ShellViewModel)Window.DataContext!;
    /// <summary>
    /// Read by reflection, so renaming MainWindow's private _parts field breaks this.
    /// </summary>
    public ShellComposition Parts => (ShellComposition)typeof(MainWindow)
        .GetField("_parts", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window)!;

    /// <summary>Whether the library watches its folder, as it does for the user; off unless a test follows the disk.</summary>
    public bool Watch { get; init; }

    /// <summary>The library tree's row of that name, at any depth.</summary>
    public LibraryNode Node(string name) => Flat(Shell.Tree).Single(n => n.Name == name);

    /// <summary>
    /// Depth first, with each node listed before its children.
    /// </summary>
    private static IEnumerable<LibraryNode> Flat(IEnumerable<LibraryNode> nodes) => nodes.SelectMany(n => Flat(n.Children).Prepend(n));

    /// <summary>What the Console tab shows.</summary>
    public IReadOnlyList<string> Log => Window.ConsoleView.Lines;

    /// <summary>Writes a GPX track under the library, its points given as (latitude, longitude, elevation).</summary>
    public string Track(string relative, params (double Lat, double Lon, double Ele)[] points)
    {
        var path = Path.Combine(Library, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Invariant culture keeps '.' as the decimal separator. Points are one second apart from
        // 08:00:00, so index 75 is stamped 08:01:15.
        var rows = string.Concat(points.Select((p, i) => string.Format(CultureInfo.InvariantCulture,
            "<trkpt lat=\"{0}\" lon=\"{1}\"><ele>{2}</ele><time>2024-06-01T08:{3:00}:{4:00}Z</time></trkpt>", p.Lat, p.Lon, p.Ele, i / 60, i % 60)));
        File.WriteAllText(path, "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"test\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
            $"<trk><name>{Path.GetFileNameWithoutExtension(path)}</name><trkseg>{rows}</trkseg></trk></gpx>");
        return path;
    }

    /// <summary>A straight run of <paramref name="count"/> points heading north-east from a spot, climbing a metre a point.</summary>
    public static (double Lat, double Lon, double Ele)[] Line(int count, double lat = 47, double lon = 11) =>
        Enumerable.Range(0, count).Select(i => (lat + i * 0.001, lon + i * 0.001, 500.0 + i)).ToArray();

    /// <summary>Starts the window on these settings, with the command line's other arguments, and waits for it to settle.</summary>
    public async Task<MainWindow> Start(params string[] args)
    {
        var (options, _) = ShellOptions.Parse(["--settings", SettingsPath, .. args]);
        // Watching and drives are set before With runs, so a test's With can still override them.
        // An empty drive list keeps the machine's own drives out of the tree.
        Window = new MainWindow(With(options! with { WatchLibrary = Watch, Drives = () => [] }));
        Window.Show();
        await Window.Ready;
        Settle();
        return Window;
    }

    /// <summary>Runs what the window queued on its thread, and renders it: the pointer's hit tests read the rendered scene.</summary>
    public static void Settle()
    {
        // Rendering can queue further work, so the queue is run again after the render tick.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the window's queue until <paramref name="done"/> holds - what a watcher's thread posts comes late - and says whether it did within ten seconds.</summary>
    public static async Task<bool> Until(Func<bool> done)
    {
        // Polls every 50 ms for up to ten seconds, settling each time. It returns the last check,
        // so the caller decides whether to fail.
        for (var waited = 0; waited < 10_000 && !done(); waited += 50)
        {
            await Task.Delay(50);
            Settle();
        }
        return done();
    }

    /// <summary>Answers the open question with the answer of that caption's key.</summary>
    public void Answer(string key)
    {
        var questions = Parts.Questions;
        var caption = Shell.Strings[key];
        var index = questions.Answers.Select(a => a.Caption).ToList().IndexOf(caption);
        // The failure message names both the missing caption and the question asked.
        Assert.True(index >= 0, $"no answer '{caption}' to '{questions.Text}'");
        questions.Answer(index);
        Settle();
    }

    /// <summary>Where a place shows on the map, in the window's own pixels - what a pointer gesture is aimed at.</summary>
    public Point OnMap(double lat, double lon)
    {
        var map = Window.MapView.Map;
        // Mapsui takes longitude first and returns spherical-mercator metres.
        var (x, y) = Mapsui.Projections.SphericalMercator.FromLonLat(lon, lat);
        var screen = map.Map.Navigator.Viewport.WorldToScreen(x, y);
        // The map's pixels are translated into the window's pixels, since the window's mouse calls
        // take window coordinates.
        return map.TranslatePoint(new Point(screen.X, screen.Y), Window)!.Value;
    }

    /// <inheritdoc cref="OnMap(double, double)"/>
    public Point OnMap(OpenTrack track, int index) => OnMap(track.Track[index].Latitude, track.Track[index].Longitude);

    /// <summary>A press, a move through each of <paramref name="via"/> and a release, with one button and the keys held; one place is a click.</summary>
    public void Gesture(MouseButton button, RawInputModifiers keys, Point from, params Point[] via)
    {
        Window.MouseDown(from, button, keys);
        // Moves carry the pressed button's modifier so they read as a drag, not a hover.
        foreach (var at in via) Window.MouseMove(at, keys | (button == MouseButton.Right ? RawInputModifiers.RightMouseButton : RawInputModifiers.LeftMouseButton));
        // The release comes at the last place passed through, or where it started for a click.
        Window.MouseUp(via.Length > 0 ? via[^1] : from, button, keys);
        Settle();
    }

    public void Dispose()
    {
        Window?.Close();
        // A folder that cannot be removed is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
