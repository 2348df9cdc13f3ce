using GpxTool.Core;
using GpxTool.Providers.Routing;

namespace GpxTool.Shell.ViewModels;

public sealed partial class RoutingSession
{
    /// <summary>The legs that have landed, joined, up to the first still on its way.</summary>
    public static IReadOnlyList<(double Latitude, double Longitude)> SettledOf(
        IEnumerable<IReadOnlyList<(double Latitude, double Longitude)>?> legs)
    {
        List<(double, double)> positions = [];
        // Legs are taken in order and joining stops at the first null, so a leg that landed after
        // one still on its way is left out: legs [A, null, C] give only A's points.
        positions.AddRange(legs.TakeWhile(l => l is not null).SelectMany(l => l!));
        return positions;
    }

    /// <summary>Ends a stroke: legs still on their way are forgotten and the preview is
    /// cleared.</summary>
    public void StrokeOver()
    {
        _stroking++;
        _legs.Clear();

        // Changed is raised only when there was a preview to clear, so ending a stroke with
        // nothing shown fires nothing.
        if (Settled.Count > 0)
        {
            Settled = [];
            Changed?.Invoke();
        }
    }

    /// <summary>Lays a finished stroke after the caret, routed through its samples, once the
    /// gestures before it have landed.</summary>
    public void Stroke(IReadOnlyList<(double Latitude, double Longitude)> stroke)
    {
        // The preview is cleared first, even when no track is in solo or the stroke is empty and
        // nothing is laid.
        StrokeOver();
        if (shell.Solo is not { } track || stroke.Count == 0)
        {
            return;
        }

        // The ticket is taken when the stroke is queued, not when it runs; a ticket at or below
        // _dropped is thrown away at every check below.
        int ticket = ++_queued;
        Enqueue(stroke[^1], async () =>
        {
            // The track in solo may have changed while this waited in the queue.
            if (shell.Solo != track || ticket <= _dropped)
            {
                return;
            }

            Track trace = track.Track;
            // The caret is clamped into the track, and is 0 on an empty one.
            int caret = trace.Count == 0 ? 0 : Math.Clamp(shell.Caret, 0, trace.Count - 1);
            // An empty track, or a caret where the stroke goes in before it, takes the stroke as
            // drawn, with no routing.
            if (trace.Count == 0 || SoloCommands.InsertsBefore(track, caret))
            {
                soloCommands.InsertStroke(stroke);
                return;
            }

            // The version is read before any await, so Stale can tell whether the track was edited
            // while the router answered.
            int version = editing.Version;
            // With the caret on the last point there is no handle after it, and -1 means no tail
            // is routed.
            int next = caret < trace.Count - 1 ? trace.NextHandle(caret + 1) : -1;

            // Samples no closer than the sampling density, plus the stroke's last point: the
            // route runs through them as its waypoints.
            double[] along = RouteGeometry.Along(stroke);
            List<int> samples = [];
            // The loop starts at 1, so the stroke's first point is never a waypoint: the route
            // starts from the caret. If StrokeSampleMetres were 50 and along were [0, 30, 70,
            // 120], index 2 is kept (70 from the start) and index 3 as the last, giving [2, 3]. A
            // one-point stroke gives no samples.
            for (int i = 1; i < stroke.Count; i++)
            {
                if (along[i] - (samples.Count == 0 ? 0 : along[samples[^1]]) >= StrokeSampleMetres
                    || i == stroke.Count - 1)
                {
                    samples.Add(i);
                }
            }

            try
            {
                IReadOnlyList<(double, double)> answered = await Router().Route(
                    [At(trace[caret]), .. samples.Select(i => stroke[i])]);
                // Checked again after the await: the stroke may have been dropped or the track
                // edited meanwhile.
                if (ticket <= _dropped || Stale(track, version))
                {
                    return;
                }

                List<TrackPoint> laid = [];

                // Walk the run by index, not by geometry: a stroke that returns over itself would
                // otherwise find a sample on a leg already laid, and the line would turn back on
                // itself there.
                (int Index, int Sample, (double Latitude, double Longitude) At) from = (0, -1, At(trace[caret]));
                foreach (int i in samples)
                {
                    // The search starts from the last index used, so a later sample can never
                    // match an earlier part of the route.
                    int at = RouteGeometry.Nearest(answered, stroke[i], from.Index);
                    (double, double) head = Snapped(answered[at], stroke[i]);
                    // Both ends are kept: from the previous match through this one, at -
                    // from.Index + 1 points.
                    List<(double, double)> slice = [.. answered.Skip(from.Index).Take(at - from.Index + 1)];

                    // A sample the road did not reach, or a slice longer than the detour factor
                    // allows against the drawn arc, keeps the stroke's own points.
                    double drawn = along[i] - (from.Sample < 0 ? 0 : along[from.Sample])
                        + RouteGeometry.Metres(from.At, stroke[0]) * (from.Sample < 0 ? 1 : 0);
                    // The 1 m floor keeps a zero-length drawn arc from making every slice too
                    // long.
                    if (head != answered[at] || RouteGeometry.Length(slice) > DetourFactor * Math.Max(drawn, 1))
                    {
                        // The stroke's points after the previous sample through this one: with the
                        // previous sample at 2 and i = 5, points 3, 4 and 5; for the first sample,
                        // stroke[0] through stroke[i].
                        laid.AddRange(stroke.Skip(from.Sample + 1).Take(i - from.Sample).Select(Point));
                        // The route index still moves on to this match, so the next search starts
                        // after it even though the route was not used here.
                        from = (at, i, stroke[i]);
                        continue;
                    }

                    laid.AddRange(Inner(slice, from.At, head));
                    laid.Add(Point(head));
                    from = (at, i, head);
                }

                // The handle after the caret is routed to from where the stroke ended.
                IReadOnlyList<(double, double)> tail = [];
                // With no handle after the caret, the track ends at the stroke and only its points
                // before the caret are kept.
                if (next >= 0)
                {
                    tail = await Router().Route([from.At, At(trace[next])]);
                    if (ticket <= _dropped || Stale(track, version))
                    {
                        return;
                    }
                }

                // The track is rebuilt as its points through the caret, the laid points, the
                // tail's inner points, then everything from the next handle on.
                Write(track, $"Drew {laid.Count} points along the paths",
                [
                    .. trace.Points.Take(caret + 1),
                    .. laid,
                    .. next < 0 ? [] : Inner(tail, from.At, At(trace[next])),
                    .. next < 0 ? [] : trace.Points.Skip(next),
                ]);

                // The caret lands on the last point laid.
                shell.Caret = caret + laid.Count;
            }
            catch (Exception e) when (e is RoutingException or HttpRequestException or TaskCanceledException)
            {
                // Only these three failures fall back to the drawn stroke; any other exception
                // leaves the handler.
                if (ticket <= _dropped || Stale(track, version))
                {
                    return;
                }

                // The roads had no answer for this one, so the stroke itself is laid.
                soloCommands.InsertStroke(stroke);
                // The stroke is laid before the failure is reported.
                NoRoute(e);
            }
        });
    }
}
