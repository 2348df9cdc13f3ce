using Avalonia;
using System.Runtime.InteropServices;

using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using System.Diagnostics;
using System.Globalization;
using GpxTool.Settings;
using Welviro.Crash;
using Welviro.Updates;

namespace GpxTool.Shell;

/// <summary>
/// A separate program rather than a second <see cref="App"/> constructor because Avalonia
/// instantiates the application itself and hands it exactly one parameter set.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Only a flavoured build records its executable for the updater, so a restart after an
        // update starts this same file.
        if (Product.Flavour is not null && Environment.ProcessPath is { } mine)
        {
            Updater.ExePath = mine;
            Updater.CleanUp(mine);
        }

        var (options, fault) = ShellOptions.Parse(args);
        if (fault is not null)
        {
            Console.Error.WriteLine(fault);
            // A bad command line exits with 2 before any log is rotated or window opened, so
            // nothing of a normal run is touched.
            return 2;
        }

        // Rotated before the crash report opens.
        CrashReport.RotateLog(options!.ConsoleLogPath, options.PreviousConsoleLogPath);
        var crashes = CrashReport.Open(options.CrashPath, options.MarkerPath, Product.Version ?? "source",
            RuntimeInformation.OSDescription).Hook();
        // Language runs here, before Avalonia is built, so every label is resolved in the chosen
        // culture.
        App.Options = options with { Crashes = crashes, ConsoleLog = options.ConsoleLogPath, Culture = Language(options.SettingsPath) };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        crashes.Ended();

        if (Updater.RestartRequested && (Updater.ExePath ?? Environment.ProcessPath) is { } again)
        {
            // The restart gets the same arguments, so a separate copy comes back with its own
            // settings.
            Process.Start(again, args);
        }

        return 0;
    }

    /// <summary>The interface's language, taken before Avalonia's styles resolve a single string, or the labels come up in the platform's tongue and never hear of the change.</summary>
    private static CultureInfo? Language(string? settings)
    {
        string name;
        try
        {
            name = AppSettings.Load(settings).Language;
        }
        catch (Exception carp) when (carp is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // An empty name leaves the platform's language in place.
        if (name.Length == 0)
        {
            return null;
        }

        var culture = CultureInfo.GetCultureInfo(name);
        // The defaults cover threads started later; the two after them set this thread, which
        // already exists.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        return culture;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace(LogEventLevel.Warning);
}
