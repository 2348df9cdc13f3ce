/*
 * Exercises the map view and its layers panel in a headless window, over a desk whose settings
 * name an MBTiles atlas and a 3-arc-second DEM that feeds the slope layer. The first test drives
 * panning, wheel and button zoom, and the panel's visibility, opacity, order, remove, add-back and
 * centre controls. It also drives the workspace's target button and reads the layer order through
 * Drawn. The second test measures the allocation of cutting slope tiles. Row finds a layer's panel
 * row by its title text, and Press clicks a button in that row by its localised tooltip.
 */
using System.Buffers.Binary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Mapsui.Projections;
using Mapsui.Tiling.Layers;
using Microsoft.Data.Sqlite;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 16: the map - pan, wheel and buttons zoom, zoom to a track - and its layers panel.</summary>
public class MapTests
{
    [AvaloniaFact]
    public async Task TheViewMovesAndThePanelShowsOrdersRemovesAndAddsBackTheBasemaps()
    {
        using var desk = Basemaps();
        desk.With = options => options with { TileAgent = "UniGpx tests" };
        await desk.Start(desk.Track("Walk.gpx", Desk.Line(20)));
        var view = desk.Window.MapView;
        var navigator = view.Map.Map.Navigator;
        // The layers are listed bottom-up: the street map first, the atlas over it, then the slope
        // layer on top but disabled until shown.
        Assert.Equal(["OpenStreetMap", "Atlas", "slope"], Drawn(desk));
        Assert.False(view.Map.Map.Layers.OfType<TileLayer>().Single(l => l.Name == "slope").Enabled);

        // The middle button pans, a wheel notch zooms round the pointer, the buttons double and halve.
        var at = view.Map.TranslatePoint(new Point(100, 80), desk.Window)!.Value;
        var was = navigator.Viewport;
        desk.Window.MouseDown(at, MouseButton.Middle);
        desk.Window.MouseMove(at + new Point(40, 30));
        desk.Window.MouseUp(at + new Point(40, 30), MouseButton.Middle);
        // Dragging 40 px right and 30 px down moves the centre 40 resolutions west and 30 north,
        // because screen y grows downwards while world y grows northwards.
        Assert.Equal(was.CenterX - 40 * was.Resolution, navigator.Viewport.CenterX, 3);
        Assert.Equal(was.CenterY + 30 * was.Resolution, navigator.Viewport.CenterY, 3);
        var ground = navigator.Viewport.ScreenToWorld(100, 80);
        desk.Window.MouseWheel(at, new Vector(0, 1));
        // One notch divides the resolution by √2, and the world point under the pointer stays put.
        Assert.Equal(was.Resolution / Math.Sqrt(2), navigator.Viewport.Resolution, 6);
        Assert.Equal(ground.X, navigator.Viewport.ScreenToWorld(100, 80).X, 3);
        view.ZoomOutButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Starting from was/√2, the zoom-out button doubles the resolution, giving was × √2.
        Assert.Equal(was.Resolution * Math.Sqrt(2), navigator.Viewport.Resolution, 6);

        // The layers panel: show, opacity, down, remove, add back, centre on.
        ((ToggleButton)view.LayersButtonHost.Content!).IsChecked = true;
        Press(desk, "Slope", "Layer.Visible");
        // A slider value of 40 becomes an opacity of 0.4.
        Row(desk, "Atlas").Children.OfType<Slider>().Single().Value = 40;
        Press(desk, "Slope", "Layer.Down");
        var slope = view.Map.Map.Layers.OfType<TileLayer>().Single(l => l.Name == "slope");
        Assert.True(slope.Enabled);
        Assert.Equal(0.4, view.Map.Map.Layers.OfType<TileLayer>().Single(l => l.Name == "Atlas").Opacity);
        // Down moved slope beneath the atlas.
        Assert.Equal(["OpenStreetMap", "slope", "Atlas"], Drawn(desk));
        Press(desk, "Atlas", "Layer.Remove");
        Assert.Equal(["OpenStreetMap", "slope"], Drawn(desk));
        var add = view.LayersHost.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "LayersAdd");
        ((MenuItem)((MenuFlyout)add.Flyout!).Items.Single()!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(["OpenStreetMap", "slope", "Atlas"], Drawn(desk));
        Press(desk, "Atlas", "Layer.Centre");
        // The centre of the atlas's bounds, 10.9–11.2 E and 46.9–47.2 N, is 11.05 E, 47.05 N.
        var (x, y) = SphericalMercator.FromLonLat(11.05, 47.05);
        Assert.True(navigator.Viewport.ToExtent().Contains(new Mapsui.MPoint(x, y)));
        Press(desk, "Slope", "Layer.Centre");
        // The DEM square N47E011 spans 11–12 E and 47–48 N, so centring on slope puts the view at
        // 11.5 E and keeps 11.9 E, 47.9 N in sight.
        Assert.Equal(SphericalMercator.FromLonLat(11.5, 47.5).x, navigator.Viewport.CenterX, 3);
        var corner = SphericalMercator.FromLonLat(11.9, 47.9);
        Assert.True(navigator.Viewport.ToExtent().Contains(new Mapsui.MPoint(corner.x, corner.y)));

        // The track's target in the workspace brings it back into view.
        navigator.CenterOn(0, 0);
        var target = desk.Window.WorkspaceView.GetVisualDescendants().OfType<Button>().Single(b => b.Tag as string == "target" && b.DataContext == desk.Shell.Open[0]);
        target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var (east, north) = SphericalMercator.FromLonLat(11.019, 47.019);
        Assert.True(navigator.Viewport.ToExtent().Contains(new Mapsui.MPoint(east, north)));
    }

    [AvaloniaFact]
    public async Task ASlopeTileOfAWholeDemIsCutNoFinerThanItsPixels()
    {
        using var desk = Basemaps();
        await desk.Start();
        var slope = desk.Window.MapView.Map.Map.Layers.OfType<TileLayer>().Single(l => l.Name == "slope");

        // Zoom 4's tile holds the whole degree: cut at full resolution it costs tens of megabytes.
        var before = GC.GetAllocatedBytesForCurrentThread();
        Assert.NotNull(slope.Source.Tile(4, 8, 5));
        Assert.InRange(GC.GetAllocatedBytesForCurrentThread() - before, 0, 8_000_000);
        // A deep-zoom tile is still produced.
        Assert.NotNull(slope.Source.Tile(14, 8715, 5729));
    }

    /// <summary>A desk whose settings declare an atlas over 10.9-11.2 E, 46.9-47.2 N and a 3" DEM
    /// of N47E011 climbing ten metres a sample eastwards.</summary>
    private static Desk Basemaps()
    {
        var desk = new Desk();
        var atlas = Path.Combine(desk.Folder, "atlas.mbtiles");
        // Pooling is off, so disposing the connection releases the file before the app opens it.
        using (var connection = new SqliteConnection($"Data Source={atlas};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The atlas gets a name and bounds in its metadata and a single one-byte tile.
            command.CommandText = "CREATE TABLE metadata (name TEXT, value TEXT); CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB);" +
                "INSERT INTO metadata VALUES ('name', 'Atlas'), ('bounds', '10.9,46.9,11.2,47.2'); INSERT INTO tiles VALUES (10, 543, 660, x'00');";
            command.ExecuteNonQuery();
        }
        const int size = 1201;
        var dem = new byte[2 * size * size];
        for (var i = 0; i < size * size; i++)
            BinaryPrimitives.WriteInt16BigEndian(dem.AsSpan(2 * i), (short)(10 * (i % size)));
        File.WriteAllBytes(Path.Combine(desk.Folder, "N47E011.hgt"), dem);
        File.AppendAllText(desk.SettingsPath, $"[map]\nsource = {atlas}\ntile cache = {Path.Combine(desk.Folder, "tiles")}\n" +
            $"[elevation]\nsource = {Path.Combine(desk.Folder, "N47E011.hgt")}\n");
        return desk;
    }

    /// <summary>The map's tile layers, bottom-up.</summary>
    private static List<string> Drawn(Desk desk) => desk.Window.MapView.Map.Map.Layers.OfType<TileLayer>().Select(l => l.Name).ToList();

    /// <summary>The layers panel's row of a layer.</summary>
    private static WrapPanel Row(Desk desk, string name) => desk.Window.MapView.LayersHost.GetLogicalDescendants().OfType<WrapPanel>()
        .Single(r => r.Children.FirstOrDefault() is StackPanel { Children: [TextBlock title, ..] } && title.Text == name);

    /// <summary>Presses the button of a layer's row that has this tip.</summary>
    private static void Press(Desk desk, string name, string tip)
    {
        // Matches by the tip text looked up from the key in the shell's string table.
        Row(desk, name).Children.OfType<Button>().Single(b => ToolTip.GetTip(b) as string == desk.Shell.Strings[tip])
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Desk.Settle();
    }
}
