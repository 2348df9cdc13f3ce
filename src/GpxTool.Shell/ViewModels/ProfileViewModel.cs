using CommunityToolkit.Mvvm.ComponentModel;
using GpxTool.Core;
using GpxTool.Providers.Map;
using GpxTool.Providers.Strings;

namespace GpxTool.Shell.ViewModels;

/// <summary>Tracks as distance vs elevation; follows the tracks concerned.</summary>
public sealed partial class ProfileViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly Action<OpenTrack, int> _centreOn;

    /// <summary>The slope colours re-aggregate over this tile span, in metres.</summary>
    public const double StretchMetres = 100;

    [ObservableProperty]
    private IReadOnlyList<ProfileSeries> _series = [];

    [ObservableProperty]
    private double _maxDistance;

    [ObservableProperty]
    private double? _minElevation;

    [ObservableProperty]
    private double? _maxElevation;

    /// <summary>Accent via <see cref="ShellViewModel.PropertyChanged"/> - the same one-way notification.</summary>
    public ProfileViewModel(ShellViewModel shell, Action<OpenTrack, int>? centreOn = null)
    {
        _shell = shell;
        // A no-op default lets Centre call this without a null check when no map callback is
        // given.
        _centreOn = centreOn ?? ((_, _) => { });
        _shell.PropertyChanged += (_, e) =>
        {
            // Any change to which tracks are shown, or to the resolved elevations, regathers every
            // series.
            if (e.PropertyName is "Concerns" or "Solo" or "Resolving")
                Rebuild();
            if (e.PropertyName == "Accent") OnPropertyChanged(nameof(Accented));
            if (e.PropertyName == "MapHover") OnPropertyChanged(nameof(MapHoverMetres));
        };
        Rebuild();
    }

    public IStrings Strings => _shell.Strings;

    /// <summary>"pressed" when the profile is the holder.</summary>
    public bool Accented => _shell.Accent == SelectionHome.Map;

    /// <summary>
    /// One series' gradient colouring, re-aggregated over <see cref="StretchMetres"/> windows - a short
    /// after-the-map plot's sample gradients are too small to be useful. Band per window, with the
    /// window's length: the segments drawn for them are equal metres wide, skipping the gaps where the
    /// filled part ends short or a point is empty.
    /// </summary>
    public IReadOnlyList<(int From, int To, int Band)> SlopeStretches(ProfileSeries series) =>
        Stretches(series.Track.Track, series.Distances, _shell.Settings.SlopeBreakpoints);

    /// <summary>
    /// The colouring per <paramref name="track"/> and its cumulative lengths, as the profile draws it -
    /// exposed for the tests.
    /// </summary>
    public static IReadOnlyList<(int From, int To, int Band)> Stretches(Track track, double[] distances,
        IReadOnlyList<double> breakpoints)
    {
        var stretches = new List<(int From, int To, int Band)>();
        var start = 0;
        for (var i = 1; i < distances.Length; i++)
        {
            // A window grows until it spans at least StretchMetres, but the last point always
            // closes whatever is left, so the final stretch may be shorter. With distances 0, 40,
            // 80, 120, 150 the windows are 0-3 (120 m) and 3-4 (30 m).
            if (distances[i] - distances[start] < StretchMetres && i < distances.Length - 1) continue;
            var metres = distances[i] - distances[start];
            // A window with any empty elevation, or with no length, gets no band and leaves a gap.
            // Start still moves on, so the next window begins after it.
            if (Enumerable.Range(start, i - start + 1).All(j => track[j].Elevation != null) && metres > 0)
            {
                // Rise per StretchMetres, unsigned, so climbs and descents share bands: 12 m over
                // 120 m gives 10.
                var gradient = Math.Abs(track[i].Elevation!.Value - track[start].Elevation!.Value) / metres * StretchMetres;
                stretches.Add((start, i, SlopeTileSource.Band(gradient, breakpoints)));
            }
            start = i;
        }
        return stretches;
    }

    /// <summary>The shown series cover the tracks' whole - so broken vertices matter not.</summary>
    public bool WholeTracks => Series.Count > 0
                               && Series.All(s => s.Track.Selection.IsEmpty);

    /// <summary>(re)gather the shown tracks' figures - following the tracks concerned.</summary>
    public void Rebuild()
    {
        // A solo track replaces the concerned tracks.
        var shown = _shell.Solo is { } solo ? [solo] : _shell.Concerns;
        var built = new List<ProfileSeries>(shown.Count);
        var max = 0.0;
        double? lo = null, hi = null;
        foreach (var track in shown)
        {
            var distances = Figures.Distances(track.Track);
            var resolved = _shell.Resolving?.ElevationsOf(track);
            built.Add(new ProfileSeries(track, distances) { Resolved = resolved });
            // An empty track adds nothing to the plot's length.
            if (distances.Length > 0) max = Math.Max(max, distances[^1]);
            // The range takes in the resolved elevations too. With no elevation anywhere, lo and
            // hi stay null.
            foreach (var e in track.Track.Points.Select(p => p.Elevation).Concat(resolved ?? []))
            {
                if (e is not { } v) continue;
                lo = lo is { } a ? Math.Min(a, v) : v;
                hi = hi is { } b ? Math.Max(b, v) : v;
            }
        }
        // Assigned only after the loop, so observers never see a half-built set.
        Series = built;
        MaxDistance = max;
        MinElevation = lo;
        MaxElevation = hi;
    }

    /// <summary>What a profile drag picks - the vertices whose distance falls in the range, per track.</summary>
    public void Select(double fromMetres, double toMetres)
    {
        // Drags are ignored while a track is solo.
        if (_shell.Solo is not null) return; // the handles left ride over the part of the track they skip
        // Either drag direction gives the same range.
        if (fromMetres > toMetres) (fromMetres, toMetres) = (toMetres, fromMetres);
        foreach (var (track, distances) in Series)
            track.Selection = Covering(distances, fromMetres, toMetres);
    }

    /// <summary>
    /// What a plain click on a profile natively does - one vertex, per track. With the map's solo, the
    /// native verb of the map's selections is to step its navigation caret!
    /// </summary>
    public void Click(double metres)
    {
        if (_shell.Solo is { } solo)
        {
            var series = Series.FirstOrDefault(s => s.Track == solo);
            // With no matching series or no distances, the caret is left as it was.
            if (series.Distances?.Length > 0)
                _shell.Caret = solo.Track.PreviousHandle(Selection.StackAt(solo.Track,
                    Figures.NearestByDistance(series.Distances, metres),
                    _shell.Settings.GestureStackRadiusMetres).End);
            return;
        }
        foreach (var (track, distances) in Series)
            track.Selection = Figures.NearestByDistance(distances, metres) is var index and >= 0
                ? Selection.At(index) : Selection.Empty;
    }

    /// <summary>Centre the map on the first visible track's vertex nearest the given distance.</summary>
    public void Centre(double metres)
    {
        // Only the first visible track counts, even when it has no vertex to centre on.
        foreach (var (track, distances) in Series)
            if (track.Visible)
            {
                var index = Figures.NearestByDistance(distances, metres);
                if (index >= 0) _centreOn(track, index);
                return;
            }
    }

    /// <summary>The map's hover, mapped into each track's figures - reach points on the shared cursor.</summary>
    public void Hover(double? metres)
    {
        // Tracks with no nearest vertex are left out of the hover.
        _shell.ProfileHover = metres is { } m
            ? [.. Series.Select(s => (s.Track, Figures.NearestByDistance(s.Distances, m))).Where(h => h.Item2 >= 0)]
            : [];
    }

    /// <summary>The reach <em>on</em> the map's hover - moving the track through the plot.</summary>
    public double? MapHoverMetres
    {
        get
        {
            if (_shell.MapHover is not (var track, var index)) return null;
            var distances = Series.FirstOrDefault(s => s.Track == track).Distances;
            return distances is not null && index >= 0 && index < distances.Length ? distances[index] : null;
        }
    }

    /// <summary>The elevation of the (first) shown track at the given along-track distance.</summary>
    public double? ElevationAt(double metres)
    {
        foreach (var (track, distances) in Series)
        {
            // A distance past this track's end falls through to the next track.
            if (distances.Length == 0 || metres > distances[^1]) continue;
            // FindIndex cannot miss here because metres is at most the last distance. Max(1, ...)
            // keeps i - 1 valid. With distances 0, 50, 100 and metres 75, i is 2 and the result is
            // halfway between those two elevations.
            var i = Math.Max(1, Array.FindIndex(distances, v => v >= metres));
            // A single point has no neighbour to interpolate with. This runs before i is used as
            // an index.
            if (distances.Length == 1) return track.Track[0].Elevation;
            var previous = track.Track[i - 1].Elevation;
            var next = track.Track[i].Elevation;
            if (previous is null || next is null) return null;
            var span = distances[i] - distances[i - 1];
            // A zero span, from two points at the same distance, returns the later elevation. The
            // clamp holds distances before the first point to the first elevation.
            return span <= 0 ? next.Value
                : previous.Value + (next.Value - previous.Value) * Math.Clamp((metres - distances[i - 1]) / span, 0, 1);
        }
        return null;
    }

    /// <summary>The vertices of one track's distance profile that fall in a metre range.</summary>
    public static Selection Covering(double[] distances, double fromMetres, double toMetres)
    {
        var first = -1;
        var last = -1;
        for (var i = 0; i < distances.Length; i++)
        {
            if (distances[i] < fromMetres) continue;
            // Distances are cumulative, so the scan stops at the first one past the range.
            if (distances[i] > toMetres) break;
            if (first < 0) first = i;
            last = i;
        }
        return first < 0 ? Selection.Empty : Selection.Between(first, last);
    }
}
