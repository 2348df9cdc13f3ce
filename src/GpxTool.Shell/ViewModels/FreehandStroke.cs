using System.Collections.Generic;
using System.Linq;
using GpxTool.Core;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The live track freehand drawing is editing until the mouse comes up: the spaced points at the
/// <i>Track Drawing</i> interval, and the pointer's own trail behind them.<para>
/// A stroke, never a track: nothing is saved and no measure has seen it.
/// </para></summary>
public sealed class FreehandStroke
{
    private readonly List<(double Latitude, double Longitude)> _points;
    private readonly List<(double Latitude, double Longitude)> _trail;

    public FreehandStroke(double latitude, double longitude)
    {
        // Both lists begin at the pen-down point, so neither is ever empty; LayTo's `_points[^1]`
        // and the MinBy in TrailAfter rely on this.
        _points = [(latitude, longitude)];
        _trail = [(latitude, longitude)];
    }

    /// <summary>The route so far at the configured interval.</summary>
    public IReadOnlyList<(double Latitude, double Longitude)> Points => _points;

    /// <summary>The pointer's own path since the pen came down.</summary>
    public IReadOnlyList<(double Latitude, double Longitude)> Trail => _trail;

    /// <summary>
    /// The trail from its recorded position nearest to <paramref name="settled"/> onward.
    /// </summary>
    public IEnumerable<(double Latitude, double Longitude)> TrailAfter((double Latitude, double Longitude) settled)
    {
        var at = new TrackPoint(settled.Latitude, settled.Longitude, null, null, 0, false);
        // On a tie, MinBy picks the first index. The nearest point itself is included in the
        // returned trail.
        int start = Enumerable.Range(0, _trail.Count)
            .MinBy(i => Geo.Distance(new TrackPoint(_trail[i].Latitude, _trail[i].Longitude, null, null, 0, false), at));
        return _trail.Skip(start);
    }

    /// <summary>
    /// Lay points at the interval from the route's last one towards the pointer, and track the
    /// pointer's own motion alongside.
    /// </summary>
    public void LayTo(double latitude, double longitude, double interval)
    {
        // Every pointer sample goes into the trail, whether or not a spaced point is laid.
        _trail.Add((latitude, longitude));

        var at = new TrackPoint(latitude, longitude, null, null, 0, false);
        while (true)
        {
            var (lastLat, lastLon) = _points[^1];
            double gap = Geo.Distance(new TrackPoint(lastLat, lastLon, null, null, 0, false), at);
            // The check on interval <= 0 stops the loop from never ending. A remainder shorter
            // than the interval waits for the next move.
            if (interval <= 0 || gap < interval) break;

            // Points are interpolated linearly in degrees. For example, with interval 10 and gap
            // 25 the fraction is 0.4; the next pass sees a gap of 15 and lays a second point, then
            // a gap of 5 stops the loop.
            double fraction = interval / gap;
            _points.Add((lastLat + (latitude - lastLat) * fraction, lastLon + (longitude - lastLon) * fraction));
        }
    }
}
