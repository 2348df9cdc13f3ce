using System.Net;
using System.Net.Sockets;

namespace GpxTool.Tests.Crash;

/// <summary>A web server on 127.0.0.1 for the feed and the relay, answering each path from a table and keeping what was posted.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, byte[] Body)> _answers;

    public LoopbackServer(Dictionary<string, (int Status, byte[] Body)> answers)
    {
        _answers = answers;
        // The listener's prefix needs a concrete port, so one is found first.
        Address = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        // The loop runs unawaited and ends when the listener closes.
        _ = Serve();
    }

    public Uri Address { get; }

    /// <summary>The body of each request it was asked, in order.</summary>
    public List<string> Posted { get; } = [];

    /// <summary>A port nothing listens on now, for an address that refuses.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system choose one. The probe is stopped right away so that the port is
        // free but unanswered.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var path = context.Request.Url!.AbsolutePath;
            // Every request body is kept, including the empty ones from GETs.
            var posted = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            lock (Posted) Posted.Add(posted);
            // Paths missing from the table answer 404 with an empty body.
            var (status, body) = _answers.GetValueOrDefault(path, (404, []));
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
