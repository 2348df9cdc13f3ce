using GpxTool.Providers.Elevation;
using GpxTool.Providers.Map;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

#region Types

/// <summary>The window's basemaps - the raster map atlases,
/// the online tiles and the slope raster - held as an ordered stack.</summary>
public sealed class Basemaps(ShellViewModel shell, Ground ground, Action<string> log)
{
    private readonly ShellViewModel _shell = shell;
    private readonly Ground _ground = ground;
    private readonly Action<string> _log = log;
    /// <summary>
    /// Keyed by layer id: an atlas path, "OpenStreetMap" or "slope". An entry stays after its layer
    /// leaves the stack, so putting the layer back reuses it instead of opening the source again.
    /// </summary>
    private readonly Dictionary<string, Mapsui.Tiling.Layers.TileLayer> _tiles = new();

    /// <summary>The declared maps and what is drawn, top-down.</summary>
    public LayersViewModel Layers { get; } = new();

    /// <summary>
    /// An empty agent means no online tiles anywhere in this class: nothing is loaded, offered or
    /// brought back.
    /// </summary>
    private string Agent => this._shell.Options.TileAgent ?? "";

    #endregion
    #region Loading at start-up

    /// <summary>Put every basemap on the map. Each one is resolved on
    /// its own and one that cannot be loaded is skipped, named in the log: a
    /// missing map never stops the window opening or the others drawing. What
    /// was remembered of the stack last time is then restored.</summary>
    public void Load(IReadOnlyList<(string Id, bool Visible, int Opacity)>? remembered = null,
        IReadOnlyList<string>? removed = null)
    {
        foreach (var atlas in Declared(this._shell.Settings.MapSources))
        {
            // False puts each atlas at the bottom, so the first one declared ends up the highest
            // of them.
            AddDeclared(atlas, false);
        }
        // The order of these steps sets the stack: atlases first, then the online tiles under all
        // of them, then the slope on top.
        if (Agent.Length > 0)
        {
            AddOnline();
            this._log("map: OpenStreetMap");
        }
        else
        {
            this._log("no online tiles: this window was given no User-Agent.");
        }
        AddSlope();
        // Restore runs only when there is something to restore; otherwise the order built above
        // stays as it is.
        if (remembered is { Count: > 0 } || removed is { Count: > 0 })
        {
            Layers.Restore(remembered ?? [], removed);
        }
        // The slope counts as a source here, so this is logged only when there are no atlases, no
        // online tiles and no DEM.
        if (this._tiles.Count == 0)
        {
            this._log("no map source at all - the map will be empty.");
        }
    }

    /// <summary>The layers that should be drawn, bottom-up, each
    /// with the visibility and opacity its entry in the stack holds.</summary>
    public IReadOnlyList<Mapsui.Tiling.Layers.TileLayer> Wanted()
    {
        var wanted = new List<Mapsui.Tiling.Layers.TileLayer>();
        // The stack is held top-down and drawn bottom-up, hence the reverse. An entry with no tile
        // behind it is not drawn.
        foreach (var layer in Layers.Stack.Reverse())
        {
            if (this._tiles.TryGetValue(layer.Id, out var tile))
            {
                tile.Enabled = layer.Visible;
                // Opacity is held as a percentage: 60 gives 0.6.
                tile.Opacity = layer.Opacity / 100.0;
                wanted.Add(tile);
            }
        }
        return wanted;
    }

    /// <summary>What the declaration holds: a declared folder comes back as its
    /// `*.mbtiles` atlases, sorted by name, and any other entry as it is; one
    /// that cannot be read is logged and skipped.</summary>
    private List<string> Declared(IEnumerable<string> sources)
    {
        var list = new List<string>();
        foreach (var source in sources)
        {
            try
            {
                // Anything that is not a folder is passed on as it is, even a path that does not
                // exist. It fails later, when the atlas is opened, and is logged there.
                list.AddRange(!Directory.Exists(source)
                    ? [source]
                    : Directory.EnumerateFiles(source, "*.mbtiles").OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                this._log("! map source " + source + ": " + ex.Message);
            }
        }
        return list;
    }

    /// <summary>One declared basemap, fetched once and at most once - opening the
    /// same atlas twice would mix two connections' cache statements, and taking
    /// it up and putting it back down must not pay for the file again - and put
    /// in the stack, at the top when asked.</summary>
    private void AddDeclared(string atlas, bool top)
    {
        try
        {
            if (!this._tiles.ContainsKey(atlas))
            {
                var (tiles, zooms) = MapSources.OpenAtlas(atlas);
                this._tiles[atlas] = tiles;
                this._log($"map: {Path.GetFileNameWithoutExtension(atlas)} [{string.Join(',', zooms)}]");
            }
            Layers.Add(new MapLayer(atlas, this._tiles[atlas].Name ?? Path.GetFileNameWithoutExtension(atlas),
                Path.GetDirectoryName(atlas) ?? atlas, false), top);
        }
        catch (Exception ex)
        {
            this._log("! map source " + atlas + ": " + ex.Message);
        }
    }

    /// <summary>Carry a changed declaration over to the map: a map
    /// taken out of MapSources goes, and one put in is added at the top of the
    /// stack. Anything the stack holds that was not declared - a map added
    /// by hand, the slope, and OpenStreetMap, which is online and never
    /// declared - is left where it is.</summary>
    public void Reconcile(AppSettings was)
    {
        var now = this._shell.Settings;
        if (!now.MapSources.SequenceEqual(was.MapSources))
        {
            var declared = Declared(now.MapSources);
            // Only declared maps can be withdrawn here. Online tiles, the slope and maps added by
            // hand are left alone, and so is a declared map that is still declared.
            foreach (var layer in Layers.Stack.Where(l => !l.Online && !l.FromLibrary && l.Id != "slope" && !declared.Contains(l.Id)).ToList())
            {
                Layers.Withdraw(layer.Id);
            }
            // Each one goes on top, so adding them in reverse keeps the declared order: for new
            // maps [a, b], b goes on first and then a goes above it.
            foreach (var atlas in declared.Where(f => !Layers.Holds(f)).Reverse())
            {
                AddDeclared(atlas, true);
            }
        }
        if (now.TileCacheFolder != was.TileCacheFolder)
        {
            // OpenStreetMap is not declared, so the loop above does not see it;
            // left alone it would keep filling the old folder.
            this._tiles.Remove("OpenStreetMap");
            if (Layers.Holds("OpenStreetMap"))
            {
                this._tiles["OpenStreetMap"] = Online();
            }
        }
        if (!now.DemSources.SequenceEqual(was.DemSources) || !now.SlopeBreakpoints.SequenceEqual(was.SlopeBreakpoints))
        {
            // The ramp is baked into the tile, so a different ramp has to rebuild
            // the layer rather than only re-resolve the source under it.
            this._tiles.Remove("slope");
            if (SlopeLayer() is { } tile)
            {
                this._tiles["slope"] = tile;
                if (!Layers.Holds("slope"))
                {
                    Layers.Add(SlopeEntry(), true);
                }
            }
            else
            {
                Layers.Withdraw("slope");
            }
        }
        // This runs once, after every change above, and also when nothing changed.
        Layers.Invalidate();
    }

    /// <summary>The slope shading at start-up, at the top of the stack; none
    /// when there is no DEM to shade it by.</summary>
    private void AddSlope()
    {
        if (SlopeLayer() is not { } tile)
        {
            return;
        }
        this._tiles["slope"] = tile;
        Layers.Add(SlopeEntry(), true);
    }

    /// <summary>The slope's window-side record: off and at 60 %
    /// opacity until someone turns it on.</summary>
    private MapLayer SlopeEntry()
        => new("slope", this._shell.Strings["Layer.Slope"], this._shell.Strings["Layer.SlopeSource"], false) { Visible = false, Opacity = 60 };

    /// <summary>The slope shading: slope tiles, cut out of the
    /// first DEM source that covers them. No source means no layer: without a
    /// DEM there is nothing to be shaded by.</summary>
    private Mapsui.Tiling.Layers.TileLayer? SlopeLayer()
    {
        var sources = this._ground.Sources;
        if (sources.Count == 0)
        {
            this._log("no slope shading: declare a DEM under [elevation] source in settings.ini.");
            return null;
        }
        var breakpoints = this._shell.Settings.SlopeBreakpoints;
        var tile = new Mapsui.Tiling.Layers.TileLayer(new SlopeTileSource(
            (box, width, height) =>
            {
                foreach (var dem in sources)
                {
                    // No finer than the tile's pixels: a low zoom over a 1" DEM would cut hundreds of megabytes a tile.
                    var step = Math.Max(1, (int)((box.East - box.West) / dem.Cell / width));
                    if (dem.Native(box.West, box.South, box.East, box.North, step) is not { } window)
                    {
                        continue;
                    }
                    // Cell sizes are in degrees, and Percent needs them in metres, taken at the
                    // box's middle latitude.
                    var (lon, lat) = Slope.MetresPerDegree((box.South + box.North) / 2);
                    return Slope.Resample(Slope.Percent(window.Heights, window.Columns, window.Rows,
                        window.CellLongitude * lon, window.CellLatitude * lat), window, box.West, box.South, box.East, box.North, width, height);
                }
                // No DEM covers this box: the tile is left empty.
                return null;
            }, breakpoints), 200, 800)
        { Name = "slope" };
        this._log($"slope shading: {string.Join(", ", sources.Select(s => s.Name))} " +
            $"at {string.Join(" / ", breakpoints)} %");
        return tile;
    }

    /// <summary>What the slope shading covers, its DEMs together: "centre on" has no atlas to read it from.</summary>
    public Coverage SlopeCoverage()
    {
        var all = this._ground.Sources.Select(d => d.Coverage).ToList();
        // At least one DEM source is needed: Min and Max of an empty list throw.
        return new(all.Min(c => c.West), all.Min(c => c.South), all.Max(c => c.East), all.Max(c => c.North));
    }

    #endregion
    #region Online tiles

    /// <summary>The online tiles: put at the bottom of the stack, so
    /// a local map sits over them where they overlap. Without a User-Agent
    /// there are none.</summary>
    public void AddOnline()
    {
        // There is no request to make without a User-Agent to make it with.
        if (Agent.Length == 0)
        {
            return;
        }
        if (!this._tiles.ContainsKey("OpenStreetMap"))
        {
            this._tiles["OpenStreetMap"] = Online();
        }
        Layers.Add(new MapLayer("OpenStreetMap", "OpenStreetMap", "© OpenStreetMap contributors", true), false);
    }

    private Mapsui.Tiling.Layers.TileLayer Online()
    {
        var tile = MapSources.OpenStreetMap(Agent, this._shell.Settings.TileCacheFolder);
        tile.Name = "OpenStreetMap";
        return tile;
    }

    #endregion
    #region Layer commands

    /// <summary>One more basemap added at run time: at the top of
    /// the stack, marked as added by hand.</summary>
    public void AddLocal(string path)
    {
        if (Layers.Holds(path))
        {
            this._log("map: " + Path.GetFileNameWithoutExtension(path) + " is already in the stack.");
            return;
        }
        try
        {
            if (!this._tiles.ContainsKey(path))
            {
                var (tiles, zooms) = MapSources.OpenAtlas(path);
                this._tiles[path] = tiles;
                this._log($"map: {Path.GetFileNameWithoutExtension(path)} [{string.Join(',', zooms)}]");
            }
            Layers.Add(new MapLayer(path, this._tiles[path].Name ?? Path.GetFileNameWithoutExtension(path),
                Path.GetDirectoryName(path) ?? path, false) { FromLibrary = true }, true);
        }
        catch (Exception ex)
        {
            this._log("! " + Path.GetFileNameWithoutExtension(path) + ": " + ex.Message);
        }
    }

    /// <summary>What can be brought back: the declared maps that
    /// are not in the stack, the online tiles and the slope when they are out.</summary>
    public IReadOnlyList<(string Id, string Title)> Available()
    {
        // A map opened before keeps its atlas name; any other one is titled by its file name.
        var list = Declared(this._shell.Settings.MapSources).Where(f => !Layers.Holds(f)).Select(f => (f, this._tiles.GetValueOrDefault(f)?.Name ?? Path.GetFileNameWithoutExtension(f))).ToList();
        if (Agent.Length > 0 && !Layers.Holds("OpenStreetMap"))
        {
            list.Add(("OpenStreetMap", "OpenStreetMap"));
        }
        if (this._ground.Sources.Count > 0 && !Layers.Holds("slope"))
        {
            list.Add(("slope", this._shell.Strings["Layer.Slope"]));
        }
        return list;
    }

    /// <summary>One of those brought back: a declared map and the
    /// slope go back at the top of the stack, the online tiles under everything.</summary>
    public void AddBack(string id)
    {
        switch (id)
        {
        case "OpenStreetMap":
            AddOnline();
            break;
        case "slope":
            // The slope tile is reused when it is held, and rebuilt otherwise. With no DEM,
            // nothing is added.
            if (!this._tiles.ContainsKey(id) && SlopeLayer() is { } tile)
            {
                this._tiles[id] = tile;
            }
            if (this._tiles.ContainsKey(id))
            {
                Layers.Add(SlopeEntry(), true);
            }
            break;
        default:
            AddDeclared(id, true);
            break;
        }
    }

    /// <summary>Why adding a layer has no effect: there is nothing
    /// left to bring back. Null while there is.</summary>
    public string? AddRefusal()
        => Available().Count > 0 ? null : _shell.Strings["Refusal.LayerAlreadyOn"];

    #endregion
}
