/*
 * Drives the elevation tool end to end in a headless window. The walk's tile is the DEM file named
 * in the settings, while the far track's tile comes through the injected DemTiles download, whose
 * first call fails. Resolve clicks the tool and waits for a preview or for the fetch to stop, and
 * Click presses a named Tools button and settles. The test then checks that Cancel leaves heights
 * alone, Apply writes both tracks, and one Undo restores them.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 15: the Tools panel's "Re-resolve elevation" - the DEMs of the settings and the
/// tiles downloaded into the tile cache, a preview, then Apply or Cancel.</summary>
public class ElevationTests
{
    [AvaloniaFact]
    public async Task HeightsFromTheDemAndADownloadedTileArePreviewedThenCancelledOrAppliedAsOneUndo()
    {
        using var desk = new Desk();
        var dem = Path.Combine(desk.Folder, "N47E011.hgt");
        // Column c of Tile(1000) holds 1000 + c, so the walk's heights come out as 1000 + (lon −
        // 11) × 120; a point at 11.25 E reads 1030.
        File.WriteAllBytes(dem, Tile(1000));
        var cache = Path.Combine(desk.Folder, "tiles");
        File.AppendAllText(desk.SettingsPath, $"[map]\ntile cache = {cache}\n[elevation]\nonline = true\nsource = {dem}\n");
        var asked = new List<string>();
        desk.With = options => options with
        {
            DemTiles = (name, _) =>
            {
                asked.Add(name);
                // The first request fails, which the status bar must report as unreachable; every
                // later call returns a tile.
                if (asked.Count == 1) throw new HttpRequestException("offline");
                var gz = new MemoryStream();
                // The gzip stream leaves the buffer open, so disposing it flushes the compressed
                // data without closing the MemoryStream, which is then rewound for the reader.
                using (var zip = new GZipStream(gz, CompressionLevel.Fastest, true)) zip.Write(Tile(2000));
                gz.Position = 0;
                return Task.FromResult<Stream?>(gz);
            },
        };
        var path = desk.Track("Far.gpx", Desk.Line(10, 46.5, 10.5));
        await desk.Start(desk.Track("Walk.gpx", Desk.Line(10)));
        var far = desk.Parts.Workspace.OpenFile(path)[0];
        var walk = desk.Shell.Open[0];
        desk.Window.WorkspaceView.Workspace.SelectAll();
        Desk.Settle();

        // A download that fails says so and previews nothing; the next one lands in the tile cache.
        await Resolve(desk);
        Assert.Null(desk.Shell.Resolving);
        Assert.Equal(desk.Shell.Strings.Format("Resolve.DownloadFailed", desk.Shell.Strings["Reason.Unreachable"]), desk.Shell.Status);
        await Resolve(desk);
        // Both attempts ask only for the far track's tile, because the walk's tile comes from the
        // DEM on disk.
        Assert.Equal(["N46E010", "N46E010"], asked);
        Assert.True(File.Exists(Path.Combine(cache, "skadi", "N46E010.hgt")));
        var preview = desk.Shell.Resolving!;
        Assert.True(preview.Credit);
        Assert.Equal([10, 10], preview.Changes.Select(c => c.Change.Resolved));
        Assert.Equal(503, walk.Track[3].Elevation);

        Click(desk, "ResolveCancel");
        Assert.Null(desk.Shell.Resolving);
        Assert.Equal(503, walk.Track[3].Elevation);

        await Resolve(desk);
        // The third resolve asks for nothing more, so the tile must now come from the cache.
        Assert.Equal(2, asked.Count);
        Click(desk, "ResolveApply");
        desk.Answer("Answer.NotNow");
        desk.Answer("Answer.LayItOut");
        Assert.All(walk.Track.Points, p => Assert.Equal(1000 + (p.Longitude - 11) * 120, p.Elevation!.Value, 6));
        Assert.All(far.Track.Points, p => Assert.Equal(2000 + (p.Longitude - 10) * 120, p.Elevation!.Value, 6));

        // A single undo restores both tracks, so Apply recorded them as one edit.
        desk.Parts.Editing.Undo();
        Assert.Equal(Desk.Line(10).Select(p => (double?)p.Ele), walk.Track.Points.Select(p => p.Elevation));
        Assert.Equal(503, far.Track[3].Elevation);
    }

    /// <summary>A 121-sample SRTM square rising a metre a sample eastwards from <paramref name="floor"/>.</summary>
    private static byte[] Tile(int floor)
    {
        const int size = 121;
        var bytes = new byte[2 * size * size];
        for (var i = 0; i < size * size; i++)
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(2 * i), (short)(floor + i % size));
        return bytes;
    }

    /// <summary>The tools panel's chip, and the download and preview it starts.</summary>
    private static async Task Resolve(Desk desk)
    {
        Click(desk, "ToolResolveElevation");
        // Stops waiting once a preview exists, or once no cancellable fetch is left, as after the
        // failed download.
        await Desk.Until(() => desk.Shell.Resolving is not null || desk.Shell.FetchingElevation?.Cancel is null);
    }

    private static void Click(Desk desk, string name)
    {
        var button = desk.Window.ToolsPanel.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == name);
        // A disabled button fails the assertion, with its tooltip as the message.
        Assert.True(button.IsEnabled, ToolTip.GetTip(button) as string);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Desk.Settle();
    }
}
