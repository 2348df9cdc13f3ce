// Stands in for a BRouter server: `dotnet run --project stubs/BRouter -- PORT` answers
// http://127.0.0.1:PORT/brouter?lonlats=...&profile=... until it is stopped.
using RoutingStandIn;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: BRouter PORT");
    return 2;
}

using var server = new RouteServer(port);
Console.WriteLine($"brouter stand-in: listening on http://127.0.0.1:{port}/brouter");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
