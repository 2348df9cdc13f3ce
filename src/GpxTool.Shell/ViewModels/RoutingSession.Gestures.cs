using GpxTool.Core;
using GpxTool.Providers.Routing;

namespace GpxTool.Shell.ViewModels;

public sealed partial class RoutingSession
{
    /// <summary>Drops every queued gesture, or, with none queued, undoes the last routed click
    /// and puts the caret back.</summary>
    public void TakeBack()
    {
        // Taking back a queued gesture only raises the drop mark. Each gesture checks its ticket
        // against that mark when it starts and again after every await, so none of them writes.
        // _pending stays up until each one has actually run out.
        if (Pending)
        {
            _dropped = _queued;

            // The waiting point goes with it when it was the only gesture queued.
            if (_pending == 1)
            {
                // With more than one gesture queued, the next one to start sets Waiting again, so
                // it is only cleared here when this was the last gesture.
                Waiting = null;
            }

            Changed?.Invoke();
            return;
        }

        if (_lastClick is not { } last)
        {
            return;
        }

        _lastClick = null;

        // Another edit has been made since the routed click, and undoing now would undo that edit
        // instead.
        if (editing.Version != last.Version)
        {
            return;
        }

        if (editing.TakeBack())
        {
            // The caret goes back only when the undo went through.
            shell.Caret = last.Caret;
        }
    }

    /// <summary>Moves a handle and reroutes the legs either side; <c>false</c> when this session
    /// has nothing to say about it.</summary>
    public bool HandleMoved(OpenTrack track, int index, double latitude, double longitude)
    {
        if (!Applies(track))
        {
            return false;
        }

        // The handles either side; a point with neither has nothing here for it.
        (int before, int after) = Sides(track.Track, index);
        if (before < 0 && after < 0)
        {
            return false;
        }

        // Without routing, the moved point replaces the whole stretch between its neighbour
        // handles. For example, with before 2, after 7 and index 5, points 0..2, the new point and
        // then 7 onwards remain, and the caret lands on 3.
        if (!Active || shell.Solo != track)
        {
            Write(track, $"Moved point {index}, straight",
            [
                .. track.Track.Points.Take(before < 0 ? index : before + 1),
                Point((latitude, longitude)),
                .. track.Track.Points.Skip(after < 0 ? index + 1 : after),
            ]);
            shell.Caret = before < 0 ? index : before + 1;
            return true;
        }

        // Both the version and the ticket are taken now, at the gesture, not when the queue
        // reaches it.
        int version = editing.Version;
        int ticket = ++_queued;
        Enqueue((latitude, longitude), async () =>
        {
            if (ticket <= _dropped || Stale(track, version))
            {
                return;
            }

            IReadOnlyList<TrackPoint> points = track.Track.Points;

            try
            {
                // Throws RoutingException when no router is set, and the catch below handles it
                // like any routing failure.
                BRouter router = Router();
                (double, double) placed = (latitude, longitude);

                // Read both sides before writing either: the second is asked from where the
                // first settled the handle.
                IReadOnlyList<(double, double)>? go = null;
                IReadOnlyList<(double, double)>? back = null;
                if (before >= 0)
                {
                    go = await router.Route([At(points[before]), placed]);
                    placed = Snapped(go[^1], placed);
                }

                if (after >= 0)
                {
                    back = await router.Route([placed, At(points[after])]);
                    if (go is null)
                    {
                        // A handle with nothing behind it settles on the road it is now headed
                        // for.
                        placed = Snapped(back[0], placed);
                    }
                }

                // The two awaits above leave time for another edit or a take-back, so check again
                // before writing.
                if (ticket <= _dropped || Stale(track, version))
                {
                    return;
                }

                TrackPoint[] head = go is null ? [] : Inner(go, At(points[before]), placed);
                TrackPoint[] tail = back is null ? [] : Inner(back, placed, At(points[after]));
                int into = before < 0 ? index : before + 1;

                Write(track, $"Moved point {index}, routed",
                [
                    .. points.Take(into),
                    .. head,
                    Point(placed),
                    .. tail,
                    .. points.Skip(after < 0 ? index + 1 : after),
                ]);
                // Puts the caret on the moved point, after the leg routed in front of it.
                shell.Caret = into + head.Length;
            }
            catch (Exception e) when (e is RoutingException or HttpRequestException or TaskCanceledException)
            {
                if (ticket <= _dropped || Stale(track, version))
                {
                    return;
                }

                // Without a route, the point still goes where it was dropped, and the error goes
                // to the status line.
                soloCommands.MovePoints(track, [(index, latitude, longitude)]);
                NoRoute(e);
            }
        });
        return true;
    }

    /// <returns><c>true</c> when this session removed it; <c>false</c> leaves it to the
    /// caller.</returns>
    public bool HandleRemoved(OpenTrack track, int index)
    {
        // Out-of-range indexes and routed points are left to the caller.
        if (!Applies(track) || index < 0 || index >= track.Track.Count || track.Track[index].Routed)
        {
            return false;
        }

        (int before, int after) = Sides(track.Track, index);
        if ((before < 0 && after < 0) || soloCommands.JunctionRefusal(track, index) is not null)
        {
            return false;
        }

        int first = before < 0 ? index : before + 1;
        int past = after < 0 ? index + 1 : after;
        // This is the point before the gap, kept at 0 when the first point goes. For example, with
        // before 2 and after 7, points 3..6 are removed and the caret lands on 2.
        int caret = Math.Max(0, first - 1);
        // At an end of the line, or with routing off, the neighbours are joined directly and no
        // new leg is asked for.
        if (!Active || before < 0 || after < 0)
        {
            Write(track, $"Removed point {index} and its route",
            [
                .. track.Track.Points.Take(first),
                .. track.Track.Points.Skip(past),
            ]);
            shell.Caret = caret;
            return true;
        }

        // Both neighbours stay: the leg between them is rerouted once the queue reaches it.
        int version = editing.Version;
        int ticket = ++_queued;
        Enqueue(null, async () =>
        {
            if (ticket <= _dropped || Stale(track, version))
            {
                return;
            }

            IReadOnlyList<TrackPoint> points = track.Track.Points;
            IReadOnlyList<(double, double)> route = [];
            try
            {
                route = await Router().Route([At(points[before]), At(points[after])]);
            }
            catch (Exception e) when (e is RoutingException or HttpRequestException or TaskCanceledException)
            {
                // Laid straight anyway, with the route error on the status line rather than
                // "could not remove": the handle really did go.
                NoRoute(e);
            }

            // Checked after the route request rather than before NoRoute, so an error is still
            // reported even when the answer is then dropped.
            if (ticket <= _dropped || Stale(track, version))
            {
                return;
            }

            Write(track, $"Removed point {index}, rerouted",
            [
                .. points.Take(first),
                .. route.Count > 0 ? Inner(route, At(points[before]), At(points[after])) : [],
                .. points.Skip(past),
            ]);

            // Onto the point before the gap.
            shell.Caret = caret;
        });
        return true;
    }

    /// <summary>
    /// The backspace for a routed track: removes the point at the caret, or, while routes are
    /// still on their way, queues the removal behind them.
    /// </summary>
    public bool Backspace(OpenTrack track)
    {
        if (!Pending)
        {
            // Math.Max keeps the clamp's upper bound at 0 or more on an empty track. HandleRemoved
            // then refuses the index.
            return HandleRemoved(track,
                Math.Clamp(shell.Caret, 0, Math.Max(0, track.Track.Count - 1)));
        }

        // The caret only moves once the queued routes land, so the removal joins the queue and
        // reads the caret then.
        int ticket = ++_queued;
        Enqueue(null, () =>
        {
            // An empty track is skipped here because Math.Clamp throws when its upper bound is
            // below its lower one.
            if (ticket > _dropped && shell.Solo == track && track.Track.Count > 0)
            {
                int caret = Math.Clamp(shell.Caret, 0, track.Track.Count - 1);
                if (!HandleRemoved(track, caret))
                {
                    // Points this session does not remove fall back to the plain backspace.
                    soloCommands.Backspace();
                }
            }

            return Task.CompletedTask;
        });
        return true;
    }
    /// <summary>
    /// Two points closer than half a metre count as the same point.
    /// </summary>
    internal static bool Junction((double Latitude, double Longitude) a, (double Latitude, double Longitude) b)
        => RouteGeometry.Metres(a, b) < 0.5;

    /// <summary>
    /// Whether a track's handles are routed by this session at all - a spine or a family member
    /// belongs to its family.
    /// </summary>
    public static bool Applies(OpenTrack track) => !track.IsSpine && track.FamilySpine is null;

    /// <summary>The routed point at <paramref name="from"/> or just after it, or <c>null</c> when
    /// neither is routed.</summary>
    public static int? RoutedEnd(OpenTrack track, int from)
    {
        if (from >= 0 && from < track.Track.Count && track.Track[from].Routed)
        {
            return from;
        }

        // A from of -1 still looks at the first point.
        return from + 1 < track.Track.Count && track.Track[from + 1].Routed
            ? from + 1
            : null;
    }

    /// <summary>The client every routing request goes out on.</summary>
    public static HttpClient Http { get; } = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestHeaders = { { "User-Agent", Product.UserAgent } },
    };

    /// <summary>
    /// Whether a routing session is up and watching clicks - true while the current track is one
    /// of this session's, the magnet is on and a router is set.
    /// </summary>
    public bool Active
        => shell.Solo is { } track && Applies(track) && shell.Magnet && shell.Router is not null;

    /// <summary>
    /// The session queue has a request outstanding - including a request cancelled by Ctrl+Z,
    /// kept until the service has said so.
    /// </summary>
    public bool Pending => _pending > 0;

    /// <summary>
    /// Some gesture is queued that has not been taken back; once everything was taken back, the
    /// one still running does not count.
    /// </summary>
    public bool Landing => _pending > (_dropped == _queued ? 1 : 0);

    /// <summary>
    /// The point the gesture now running is waiting on, drawn where it was asked for until the
    /// answer lands.
    /// </summary>
    public (double Latitude, double Longitude)? Waiting { get; private set; }
}
