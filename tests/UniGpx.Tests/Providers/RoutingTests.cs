using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using GpxTool.Providers.Routing;
using RoutingStandIn;

namespace GpxTool.Tests.Providers;

/// <summary>Against the BRouter stand-in of stubs/BRouter, run in this process on a free port.</summary>
public sealed class RoutingTests : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly int _port;
    private readonly RouteServer _server;

    public RoutingTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new RouteServer(_port);
    }

    public void Dispose() => _server.Dispose();

    private BRouter Router(string profile = "trekking", string path = "brouter") => new(Http, $"http://127.0.0.1:{_port}/{path}", profile);

    [Fact]
    public async Task ARouteRunsFromTheFirstPointToTheLastThroughEach()
    {
        var route = await Router().Route([(47.0, 11.0), (47.001, 11.0), (47.001, 11.002)]);

        Assert.Equal((47.0, 11.0), route[0]);
        Assert.Equal((47.001, 11.002), route[^1]);
        Assert.Contains((47.001, 11.0), route);
        Assert.All(route.Zip(route.Skip(1)), leg =>
            Assert.True(Math.Abs(leg.First.Item1 - leg.Second.Item1) + Math.Abs(leg.First.Item2 - leg.Second.Item2) < 0.0004));
    }

    [Fact]
    public async Task ARefusalSaysWhyAndAnAnswerThatIsNoRouteIsRefusedToo()
    {
        var noProfile = await Assert.ThrowsAsync<HttpRequestException>(() => Router(profile: "").Route([(47.0, 11.0), (47.1, 11.0)]));
        Assert.Equal((HttpStatusCode.BadRequest, "profile parameter not set"), (noProfile.StatusCode, noProfile.Message));

        var onePoint = await Assert.ThrowsAsync<HttpRequestException>(() => Router().Route([(47.0, 11.0)]));
        Assert.Equal(HttpStatusCode.BadRequest, onePoint.StatusCode);

        var notRouting = await Assert.ThrowsAsync<HttpRequestException>(() => Router(path: "elsewhere").Route([(47.0, 11.0), (47.1, 11.0)]));
        Assert.Equal(HttpStatusCode.NotFound, notRouting.StatusCode);

        var garbled = new BRouter(new HttpClient(new Answering("""{"type":"FeatureCollection","features":[]}""")), "http://routing.invalid/brouter", "trekking");
        Assert.Equal("Reason.NoRoute", (await Assert.ThrowsAsync<RoutingException>(() => garbled.Route([(47.0, 11.0), (47.1, 11.0)]))).Reason);
    }

    /// <summary>A server that answers 200 with the same body to everything.</summary>
    private sealed class Answering(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
