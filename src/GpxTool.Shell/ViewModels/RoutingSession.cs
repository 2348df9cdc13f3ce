using System.Net.Http;
using GpxTool.Core;
using GpxTool.Providers.Elevation;
using GpxTool.Providers.Routing;
using GpxTool.Providers.Strings;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

/// <summary>Click-to-route for the selected track: clicks, strokes, moved and removed handles are
/// routed along the roads.</summary>
/// <remarks>
/// <b>One route in flight, ever.</b> The next gesture waits for the last one, because each reads
/// the track as the one before it left it; racing them would have two answers read the same track
/// and disagree about which handle is which.
/// </remarks>
public sealed partial class RoutingSession(ShellViewModel shell, EditingSession editing, SoloCommands soloCommands,
    ElevationCommands elevation, Action<string> log)
{
/// <summary>
/// An empty server setting means routing is off, and Router() then throws "Reason.RoutingOff".
/// </summary>
public static BRouter? RouterFor(AppSettings settings)
    => settings.RoutingServer.Length > 0
        ? new BRouter(Http, settings.RoutingServer, settings.RoutingProfile)
        : null;
    // ------------------------------------------------------------------
    // Placing a route on a selected gpx track
    // ------------------------------------------------------------------

    private IStrings Strings => shell.Strings;

    /// <summary>The gesture queued last; every new one runs after it.</summary>
    private Task _queue = Task.CompletedTask;

    /// <summary>How many gestures are queued or running.</summary>
    private int _pending;

    /// <summary>Tickets handed out so far, one per queued gesture.</summary>
    private int _queued;

    /// <summary>The last ticket taken back; gestures holding it or an earlier one do nothing.</summary>
    private int _dropped;

    /// <summary>The document version after the last routed click and the caret before it, or
    /// <c>null</c> when the last edit here was nothing this session wrote.</summary>
    private (int Version, int Caret)? _lastClick;

    /// <summary>Sampling density for a drawn route, in metres.</summary>
    public const double StrokeSampleMetres = 100;

    /// <summary>How long the best road may come out, against the drawn arc, before the drawn arc
    /// is used instead.</summary>
    public const double DetourFactor = 3;

    /// <summary>One entry per sample taken from the stroke so far: the sample's index and its
    /// settled leg, <c>null</c> until the road has answered.</summary>
    private readonly List<(int Samples, IReadOnlyList<(double, double)>? Route)> _legs = [];

    /// <summary>Goes up each time a stroke ends, so a leg still on the wire cannot write into the
    /// next stroke.</summary>
    private int _stroking;

    /// <summary>The settled legs of the stroke in progress, up to the first still on its way.</summary>
    public IReadOnlyList<(double Latitude, double Longitude)> Settled { get; private set; } = [];

    /// <summary>
    /// Raised whenever this session's state changes - a route lands, or a stroke begins or ends.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Completes once every route placed so far has landed: they queue, because two could not
    /// read the same track and still insert what they read when they arrived.
    /// </summary>
    public Task Idle => _queue;

    /// <summary>Routes from the caret to the clicked point, once the gestures before it have
    /// landed.</summary>
    public void Click(double latitude, double longitude)
    {
        if (shell.Solo is not { } track)
        {
            return;
        }

        int ticket = ++_queued;
        // The track is taken at the click, so the gesture does nothing if another track is
        // selected by the time it runs.
        Enqueue((latitude, longitude), async () => await PlaceSettled(track, latitude, longitude, ticket));

        // The request is fired when the queue reaches it, not now.
    }

    /// <summary>The click itself, run once the point before it has landed.</summary>
    /// <remarks>
    /// Before the first point it routes a new start to the track; otherwise it routes from the
    /// caret to the click and on to the next handle, and drops the answer if the track changed
    /// while it was on its way.
    /// </remarks>
    private async Task PlaceSettled(OpenTrack track, double latitude, double longitude, int ticket)
    {
        if (shell.Solo != track || ticket <= _dropped)
        {
            return;
        }

        Track trace = track.Track;
        if (trace.Count == 0)
        {
            // The first point of an empty track is placed straight, and no _lastClick is recorded
            // for it.
            soloCommands.InsertAtCaret(latitude, longitude);
            return;
        }

        int caret = Math.Clamp(shell.Caret, 0, trace.Count - 1);
        int version = editing.Version;
        try
        {
            BRouter brouter = Router();
            if (SoloCommands.InsertsBefore(track, caret))
            {
                IReadOnlyList<(double, double)> ahead = await brouter.Route(
                    [(latitude, longitude), At(trace[0])]);

                if (ticket <= _dropped || Stale(track, version))
                {
                    return;
                }

                (double Latitude, double Longitude) start = Snapped(ahead[0], (latitude, longitude));
                TrackPoint head = Point(start);
                TrackPoint[] route = Inner(ahead, start, At(trace[0]));

                Write(track, "Routed a new start",
                [
                    head,
                    ..route,
                    ..trace.Points,
                ]);

                shell.Caret = 0;
                // Records the version after the write, so TakeBack only undoes if nothing has been
                // edited since.
                _lastClick = (editing.Version, caret);
                return;
            }

            // This is the next handle past the caret, or -1 when the caret is on the last point.
            int next = caret < trace.Count - 1 ? trace.NextHandle(caret + 1) : -1;
            IReadOnlyList<(double, double)> answered = await brouter.Route(
                [At(trace[caret]), (latitude, longitude)]);

            if (ticket <= _dropped || Stale(track, version))
            {
                return;
            }

            (double Latitude, double Longitude) placed = Snapped(answered[^1], (latitude, longitude));
            IReadOnlyList<(double, double)> onward = [];
            if (next >= 0)
            {
                // The onward leg starts from the settled point, not from the raw click.
                onward = await brouter.Route([placed, At(trace[next])]);
                if (ticket <= _dropped || Stale(track, version))
                {
                    return;
                }
            }

            TrackPoint[] inner = Inner(answered, At(trace[caret]), placed);
            // The old points between the caret and the next handle are replaced. For example, with
            // caret 4 and next 9, points 5..8 give way to the new legs.
            Write(track, next < 0 ? "Routed a point after the end" : $"Routed a point after {caret}",
            [
                .. trace.Points.Take(caret + 1),
                .. inner,
                Point(placed),
                .. next < 0 ? [] : Inner(onward, placed, At(trace[next])),
                .. next < 0 ? [] : trace.Points.Skip(next),
            ]);

            // Puts the caret on the placed point. For example, with caret 4 and 6 inner points it
            // lands on 11.
            shell.Caret = caret + 1 + inner.Length;
            _lastClick = (editing.Version, caret);
        }
        catch (Exception e) when (e is RoutingException or HttpRequestException
                                      or TaskCanceledException)
        {
            if (ticket <= _dropped
                || shell.Solo != track
                || editing.Version != version)
            {
                return;
            }

            if (soloCommands.InsertAtCaret(latitude, longitude))
            {
                _lastClick = (editing.Version, caret);
            }

            // A click the road could not answer lands as the straight line a manual click always
            // lays, banked the same way so that taking it back undoes it.
            NoRoute(e);
        }
    }

    private void NoRoute(Exception e)
    {
        log("! no route: " + e.Message);
        shell.Status = Strings.Format("Status.NoRoute", Explaining.Explain(Strings, e));
    }

    /// <param name="waiting">Where the point this gesture is waiting on is drawn while it runs,
    /// or <c>null</c> when there is nothing to draw.</param>
    private void Enqueue(ValueTuple<double, double>? waiting, Func<Task> gesture)
    {
        // Counted before chaining, so Pending is already true when Enqueue returns.
        _pending++;
        Changed?.Invoke();
        // Each gesture awaits the one queued before it, which keeps them in click order.
        _queue = Run(_queue, waiting, gesture);
    }

    private async Task Run(Task before, ValueTuple<double, double>? waiting, Func<Task> gesture)
    {
        await before;
        Waiting = waiting;
        Changed?.Invoke();
        try
        {
            // Exceptions from the gesture are caught here, so they do not fault this task for the
            // next Run awaiting it.
            await gesture();
        }
        catch (Exception e)
        {
            log("! routing: " + e.Message);
        }
        finally
        {
            _pending--;
            // With more gestures behind this one, the next Run sets Waiting itself.
            if (_pending == 0)
            {
                Waiting = null;
            }

            Changed?.Invoke();
        }
    }

    /// <summary>Whether an answer found the line where it left it.</summary>
    private bool Stale(OpenTrack track, int version)
    {
        if (shell.Solo == track && editing.Version == version)
        {
            return false;
        }

        log("routing: the track changed while the route was on its way - dropped it.");
        return true;
    }

    private BRouter Router() => shell.Router ?? throw new RoutingException("Reason.RoutingOff");

    /// <summary>
    /// Which of a point's neighbours are handles, and so what its removal stops. Either side may
    /// be <c>-1</c>: the first and the last of the line have no neighbour on their outer side.
    /// </summary>
    public static (int Before, int After) Sides(Track track, int index)
    {
        // Which tier the point sits in decides what counts as a neighbour at all: a handle's
        // neighbours are the handles either side, and a routed point only has one on a side where
        // the point next to it is routed too.
        bool handle = track[index].Routed;
        // A handle looks past its neighbours for the nearest handle. An unrouted point only looks
        // along a side whose neighbour is routed, and gets -1 otherwise.
        int before = index > 0 && (handle || track[index - 1].Routed) ? track.PreviousHandle(index - 1) : -1;
        int after = index < track.Count - 1 && (handle || track[index + 1].Routed) ? track.NextHandle(index + 1) : -1;
        return (before, after);
    }

    public (double Latitude, double Longitude) Snapped(
        (double Latitude, double Longitude) routeEnd, (double Latitude, double Longitude) asked)
    {
        // Farther than the snap distance, the point stays where it was asked instead of moving
        // onto the road's end.
        return RouteGeometry.Metres(routeEnd, asked) <= shell.Settings.SnapDistanceMetres
            ? routeEnd
            : asked;
    }

    /// <summary>The route's own points, strictly between the two handles it was asked between:
    /// an end of the route that coincides with its handle is left out.</summary>
    private TrackPoint[] Inner(
        IReadOnlyList<(double Latitude, double Longitude)> route,
        (double Latitude, double Longitude) from, (double Latitude, double Longitude) to)
    {
        int first = route.Count > 0 && Junction(route[0], from) ? 1 : 0;
        // The count check stops a one-point route from being dropped at both ends. For example, a
        // five-point route with both ends on its handles gives three points.
        int last = route.Count > first && Junction(route[^1], to) ? route.Count - 1 : route.Count;
        return route.Skip(first).Take(last - first).Select(RoutePoint).ToArray();
    }

    private TrackPoint Point((double Latitude, double Longitude) at) => new(
        at.Latitude, at.Longitude, elevation.HeightAt(at.Latitude, at.Longitude));

    private TrackPoint RoutePoint((double Latitude, double Longitude) at)
    {
        TrackPoint point = Point(at);
        // Only points that came from a route are marked Routed, and HandleRemoved leaves these to
        // the caller.
        point.Routed = true;
        return point;
    }

    private static (double Latitude, double Longitude) At(TrackPoint point)
        => (point.Latitude, point.Longitude);

    private void Write(OpenTrack track, string what, TrackPoint[] points)
    {
        // The whole line is replaced in one edit, so each gesture undoes as a single step.
        editing.Edit(
            [track], what + " on " + track.Name,
            new Dictionary<OpenTrack, string> { [track] = what },
            () => track.Track.ReplaceAll(points));
    }
}
