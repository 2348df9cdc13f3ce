/*
 * Tests the BRouter client in two settings: against a routing server that each test starts on a
 * free loopback port, and against an in-memory handler that gives the same answer to every
 * request. Both check how refusals surface as exceptions.
 */
using System.Net;
using System.Net.Http;
using GpxTool.Providers.Routing;
using GpxTool.Tests.Crash;
using RoutingStandIn;

namespace GpxTool.Tests.Providers;

/// <summary>The routing server's refusals, against the BRouter stand-in of stubs/BRouter run in this process; a route it gives is job 9's.</summary>
public sealed class RoutingTests : IDisposable
{
    /// <summary>
    /// One client is shared by all tests; its 10-second timeout stops a stuck server from hanging
    /// the run.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly int _port = LoopbackServer.FreePort();
    private readonly RouteServer _server;

    /// <summary>
    /// xUnit creates an instance per test, so each test gets its own server, and Dispose stops it.
    /// </summary>
    public RoutingTests() => _server = new RouteServer(_port);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task ARefusalSaysWhyAndAnAnswerThatIsNoRouteIsRefusedToo()
    {
        var noProfile = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new BRouter(Http, $"http://127.0.0.1:{_port}/brouter", "").Route([(47.0, 11.0), (47.1, 11.0)]));
        Assert.Equal((HttpStatusCode.BadRequest, "profile parameter not set"), (noProfile.StatusCode, noProfile.Message));

        // The handler answers with a valid but empty feature collection without anything leaving
        // the process, so the client itself must refuse it as Reason.NoRoute.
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
