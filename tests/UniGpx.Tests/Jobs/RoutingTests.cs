using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using GpxTool.Core;
using GpxTool.Shell.ViewModels;
using RoutingStandIn;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 9: routing - solo with the magnet on and a routing server in the settings.</summary>
public class RoutingTests
{
    [AvaloniaFact]
    public async Task ClicksMovesAndRemovalsAreRoutedAndNoAnswerLaysTheStraightLineSayingWhy()
    {
        // A free loopback port, so the routing server and the settings agree on where it listens.
        var port = Crash.LoopbackServer.FreePort();
        var server = new RouteServer(port);
        using var desk = new Desk($"[routing]\nserver = http://127.0.0.1:{port}/brouter\n");
        await desk.Start(desk.Track("Walk.gpx", Desk.Line(5)));
        var walk = desk.Shell.Open[0];
        var routing = desk.Parts.Routing;
        // Solo with the caret at point 2, so a click routes from there.
        desk.Parts.Commands.Solo.EnterSolo(walk, 2);
        desk.Answer("Answer.NotNow");
        desk.Answer("Answer.LayItOut");
        Assert.True(routing.Active);

        // A click off the line routes from the caret to it and on to the next handle.
        await Click(desk, 47.003, 11.0);
        var placed = desk.Shell.Caret;
        // The handles are the points not routed. The new one sits between the handles at 2 and 3,
        // where the click was.
        Assert.Equal([(47.0, 11.0), (47.001, 11.001), (47.002, 11.002), (47.003, 11.0), (47.003, 11.003), (47.004, 11.004)], Handles(walk.Track));
        Assert.Equal((47.003, 11.0), (walk.Track[placed].Latitude, walk.Track[placed].Longitude));
        // The points either side of the new handle belong to its routed legs.
        Assert.True(walk.Track[placed - 1].Routed && walk.Track[placed + 1].Routed);
        OnTheirLegs(walk.Track);

        // Moving the handle reroutes both its legs; removing it reroutes the one left between its neighbours.
        Assert.True(routing.HandleMoved(walk, placed, 47.0025, 10.998));
        await Idle(routing);
        Assert.Equal((47.0025, 10.998), Handles(walk.Track)[3]);
        // Still six handles: moving a handle does not add one.
        Assert.Equal(6, Handles(walk.Track).Count);
        OnTheirLegs(walk.Track);
        Assert.True(routing.HandleRemoved(walk, desk.Shell.Caret));
        await Idle(routing);
        // Removing it brings back the five handles of the line, rounded to six decimals as the GPX
        // keeps them.
        Assert.Equal(Desk.Line(5).Select(p => (Math.Round(p.Lat, 6), Math.Round(p.Lon, 6))), Handles(walk.Track));
        // The leg left between the neighbours is routed, not laid straight.
        Assert.Contains(walk.Track.Points, p => p.Routed);
        OnTheirLegs(walk.Track);

        // A stroke is routed through its samples, a handle every hundred metres or so.
        await Drag(desk, (47.0035, 11.0005), (47.0035, 11.0045));
        // Five handles plus three: the stroke runs 0.004° of longitude at 47° N, about 300 m, so a
        // handle every 100 m gives three.
        Assert.Equal(8, Handles(walk.Track).Count);
        // The three handles in the middle lie on the stroke's latitude.
        Assert.All(Handles(walk.Track)[3..6], handle => Assert.Equal(47.0035, handle.Item1, 6));
        OnTheirLegs(walk.Track);

        // With no server answering, the click lays the straight line and the status line says why.
        server.Dispose();
        var count = walk.Track.Count;
        await Click(desk, 47.0005, 11.003);
        Assert.Equal(count + 1, walk.Track.Count);
        Assert.False(walk.Track[desk.Shell.Caret].Routed);
        Assert.Equal(desk.Shell.Strings.Format("Status.NoRoute", desk.Shell.Strings["Reason.Unreachable"]), desk.Shell.Status);

        // Taken back while the road is silent, every click queued is dropped, not only the last.
        using var silent = new TcpListener(IPAddress.Loopback, port);
        silent.Start();
        count = walk.Track.Count;
        foreach (var at in new[] { desk.OnMap(47.001, 11.0035), desk.OnMap(47.0025, 11.0035) })
        {
            desk.Window.MouseDown(at, MouseButton.Left);
            desk.Window.MouseUp(at, MouseButton.Left);
        }
        // Taken back while both clicks wait. The listener is stopped afterwards so the waiting
        // requests end and Idle can finish.
        routing.TakeBack();
        silent.Stop();
        await Idle(routing);
        // Neither queued click left a point.
        Assert.Equal(count, walk.Track.Count);
    }

    /// <summary>A left click on the map at a place, as the pointer gives it, and the route it starts landed.</summary>
    private static async Task Click(Desk desk, double lat, double lon)
    {
        var at = desk.OnMap(lat, lon);
        desk.Window.MouseDown(at, MouseButton.Left);
        desk.Window.MouseUp(at, MouseButton.Left);
        await Idle(desk.Parts.Routing);
    }


    /// <summary>A left drag across the map, laid as a stroke.</summary>
    private static async Task Drag(Desk desk, (double Lat, double Lon) from, (double Lat, double Lon) to)
    {
        var (a, b) = (desk.OnMap(from.Lat, from.Lon), desk.OnMap(to.Lat, to.Lon));
        desk.Window.MouseDown(a, MouseButton.Left);
        // Twenty moves give the stroke samples along its length, not just its two ends.
        for (var i = 1; i <= 20; i++)
            desk.Window.MouseMove(a + (b - a) * (i / 20.0));
        desk.Window.MouseUp(b, MouseButton.Left);
        await Idle(desk.Parts.Routing);
    }

    private static async Task Idle(RoutingSession routing)
    {
        // Idle covers the routing requests; Settle then lets the view catch up.
        await routing.Idle;
        Desk.Settle();
    }

    /// <summary>Every routed point on the straight leg between the handles either side of it, the
    /// stand-in's road: a leg left from before a handle moved or went would stand off it.</summary>
    private static void OnTheirLegs(Track track) =>
        Assert.All(Enumerable.Range(0, track.Count).Where(i => track[i].Routed), i =>
        {
            TrackPoint a = track[track.PreviousHandle(i)], b = track[track.NextHandle(i)], p = track[i];
            // The cross product of a→b and a→p is zero when p lies on the line through a and b.
            var cross = (b.Latitude - a.Latitude) * (p.Longitude - a.Longitude) - (b.Longitude - a.Longitude) * (p.Latitude - a.Latitude);
            // Divided by the leg's larger span, it gives roughly p's distance off the line in
            // degrees. 2e-6° is about 0.2 m.
            Assert.True(Math.Abs(cross) / Math.Max(Math.Abs(b.Latitude - a.Latitude), Math.Abs(b.Longitude - a.Longitude)) < 2e-6, $"point {i} is off its leg");
        });

    /// <summary>The points the user placed, rounded as the GPX keeps them.</summary>
    private static List<(double, double)> Handles(Track track) =>
        track.Points.Where(p => !p.Routed).Select(p => (Math.Round(p.Latitude, 6), Math.Round(p.Longitude, 6))).ToList();
}
