using GpxTool.Providers.Elevation;
using GpxTool.Settings;
using System.Linq;

namespace GpxTool.Shell.ViewModels;

/// <summary>The height source in use: the box DEMs and the online tiles.</summary>
/// <remarks><para>
/// <see cref="Sources"/> holds the DEMs. Spot heights are served by <see cref="HeightAt"/>,
/// which resolves against the DEMs first and the online tiles after them.
/// </para><para>
/// The sources are reopened whenever the settings change or
/// <see cref="TilesArrived"/> reports new tiles.
/// </para></remarks>
public sealed class Ground : IDisposable
{
    private readonly ShellViewModel shell;
    private readonly Action<string> log;
    private IReadOnlyList<string> demsHeld = [];
    private List<DemSource> dems = [];
    private (bool OnlineElevation, string folder) tilesHeld = (false, "");
    private bool arrived;
    private List<DemSource> tiles = [];
    private ElevationResolver resolver;

    public Ground(ShellViewModel shell, Action<string> log)
    {
        this.shell = shell;
        this.log = log;
    }

    /// <summary>The DEMs opened from the settings.</summary>
    public IReadOnlyList<DemSource> Sources
    {
        get { Follow(); return dems; }
    }

    /// <summary>The chain over the DEMs and the open tiles, or <c>null</c> while nothing holds heights.</summary>
    public ElevationResolver Resolver
    {
        get
        {
            Follow();
            // The resolver exists even over empty lists, so an empty chain is reported as null.
            return dems.Count + tiles.Count == 0 ? null : resolver;
        }
    }

    /// <summary>The folder the online tiles are cached in.</summary>
    public string TileFolder => OnlineTiles.FolderIn(shell.Settings.TileCacheFolder);

    /// <summary>True for a height source of this name that comes off the online tiles.</summary>
    public bool IsOnline(string source)
    {
        Follow();
        // A name also held by a DEM counts as not online.
        return tiles.Any(t => t.Name == source) && dems.All(d => d.Name != source);
    }

    /// <summary>The height at a place, or <c>null</c> outside every source.</summary>
    public double? HeightAt(double latitude, double longitude) => Resolver?.At(latitude, longitude);

    /// <summary>
    /// The tile download reports the cache open, so the sources follow.
    /// </summary>
    public void TilesArrived() => arrived = true;

    /// <summary>
    /// Brings the open sources in line with the settings. Only the side that changed is closed and
    /// reopened, but the resolver is rebuilt whenever either side was.
    /// </summary>
    private void Follow()
    {
        var settings = shell.Settings;
        // SequenceEqual is order-sensitive, so a reordered DEM list also closes and reopens every
        // DEM.
        var demsChanged = !settings.DemSources.SequenceEqual(demsHeld);

        var folder = TileFolder;
        var wanted = (settings.OnlineElevation, folder);
        // A tile arrival forces a reopen even when the setting and the folder are unchanged.
        var tilesChanged = arrived || tilesHeld != wanted;

        if (!demsChanged && !tilesChanged) return;

        if (demsChanged)
        {
            Close(dems);
            // The settings list is copied so later comparisons run against what was actually
            // opened.
            demsHeld = settings.DemSources.ToArray();
            dems = Open(demsHeld);
        }

        if (tilesChanged)
        {
            Close(tiles);
            tilesHeld = wanted;
            // Cleared here, so one report causes exactly one reopen.
            arrived = false;
            tiles = tilesHeld.OnlineElevation
                ? Open(OnlineTiles.CachedIn(tilesHeld.folder).Order())
                : [];
        }

        // DEMs go ahead of the tiles, which is what lets a DEM height win over a tile height at
        // the same place.
        resolver = new ElevationResolver([.. dems, .. tiles]);
    }

    private List<DemSource> Open(IEnumerable<string> paths)
    {
        var opened = new List<DemSource>();
        foreach (var source in paths)
        {
            // A source that fails to open is logged and left out, and the others still open.
            try { opened.Add(new DemSource(source)); }
            catch (Exception ex) { log("! DEM " + Path.GetFileName(source) + ": " + ex.Message); }
        }
        return opened;
    }

    private static void Close(List<DemSource> sources)
    {
        foreach (var source in sources) source.Dispose();
    }

    public void Dispose()
    {
        // Forgets what the lists were opened from, so nothing held still refers to closed sources.
        Close(dems);
        Close(tiles);
        dems = [];
        tiles = [];
        demsHeld = [];
        tilesHeld = (false, "");
        resolver = null;
    }
}
