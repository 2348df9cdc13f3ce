/*
 * Opens the main window on a classic desktop lifetime, built from the static options plus local
 * drives, tile and elevation sources, with crash settings only when a product flavour is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using GpxTool.Providers.Library;
using GpxTool.Providers.Map;
using Mapsui.Layers;
using Welviro.Crash;

namespace GpxTool.Shell;

public class App : Application
{
    /// <summary>
    /// Read once the framework finishes initializing, so set it before startup.
    /// </summary>
    public static ShellOptions Options { get; set; } = new(null, null, true, default!, null, default!, null, null, null);

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The with-copy leaves the static Options unchanged.
            desktop.MainWindow = new MainWindow(Options with
            {
                Drives = Devices.LocalDrives,
                TileAgent = Product.TileAgent,
                DemTiles = Product.DemTile,
                Crashes = Product.Flavour is null ? null : Options.Crashes
            });
        }

        base.OnFrameworkInitializationCompleted();
    }
}
