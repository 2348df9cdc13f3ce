using System.Net.Http;
using Avalonia.Controls;

using GpxTool.Shell.ViewModels;

using Welviro.Updates;

namespace GpxTool.Shell;

/// <summary>
/// What this is and where it lives. The things that must be the same everywhere the shell
/// runs, so that a change is made once and not per head.
/// </summary>
public static class Product
{
    public const string Name = "UniGpx";

    /// <summary>Where the person with the copy goes.</summary>
    public const string Contact = "contact@gpx-home.example";

    /// <summary>Whether a console is kept unless told otherwise: for an unnamed head, a build without a version, and a pre-release.</summary>
    public static bool ConsoleByDefault => Flavour is null || (Version?.Contains('-') ?? true);

    /// <summary>The build's version, <c>null</c> for one built from source.</summary>
    public static string? Version { get; } = AppVersion.Of(typeof(Product).Assembly);

    /// <summary>Which of several installed heads this is; <c>null</c> for one that was never named.</summary>
    public static string? Flavour { get; } = Updater.FlavourOf(typeof(Product).Assembly);

    /// <summary>Which channel the version tag says this build is.</summary>
    public static string Channel { get; } = AppVersion.ChannelOf(Version);

    /// <summary>The build's UTC date, so a dated build is recognisable without its metadata.</summary>
    public static DateOnly? Built { get; } = AppVersion.BuiltOn(typeof(Product).Assembly);

    /// <summary>Where to look for a newer build and its per-file checksums.</summary>
    public static readonly Uri UpdateFeed = new("https://gpx-home.example/updates/");

    /// <summary>The languages the feed publishes the history in.</summary>
    public static readonly IReadOnlyList<string> ChangelogLanguages = ["fr"];

    /// <summary>Where to go for the newest build overall.</summary>
    public static readonly Uri BetaPage = new("https://gpx-home.example/beta");

    /// <summary>Where feedback is sent.</summary>
    public static readonly Uri FeedbackPage = new("https://gpx-home.example/feedback");

    /// <summary>Where a crash is sent, from the dying process, while its report is still in hand: a report that can never be submitted is not a crash the project hears of.</summary>
    public static readonly Uri CrashEndpoint = new("https://relay.example/unigpx/crash");

    /// <summary>How the app names itself to the hosts it talks to.</summary>
    public static string UserAgent => "UniGpx/" + (Version ?? "source");

    /// <summary>The same, with how to get hold of us for anyone whose log causes trouble; OpenStreetMap's usage policy takes the agent literally.</summary>
    public static string TileAgent => UserAgent + " (" + Contact + ")";

    /// <summary>Where and how this build looks for its updates.</summary>
    public static UpdateSource Updates => new(Downloads, UpdateFeed, Flavour, Version, Updater.ExePath, Channel, Built);

    /// <summary>The feedback page, told which version the feedback is about.</summary>
    public static Uri Feedback => new($"{FeedbackPage}?version={Uri.EscapeDataString(Version ?? "source")}");

    /// <summary>Shared because every download is a separate socket, and disposing one per request exhausts them.</summary>
    public static HttpClient Downloads { get; } = new() { Timeout = TimeSpan.FromMinutes(10), DefaultRequestHeaders = { { "User-Agent", UserAgent } } };

    /// <summary>Where the world's elevation is taken from.</summary>
    public static readonly Uri DemTiles = new("https://elevation-tiles-prod.s3.amazonaws.com/skadi/");

    /// <summary>One tile's body from the DEM host, <c>null</c> where it holds no data for it.</summary>
    public static async Task<Stream?> DemTile(string name, CancellationToken cancel)
    {
        // The host files tiles by their first three characters, so "N46E007" is fetched as
        // "N46/N46E007.hgt.gz"; a name shorter than three throws. Headers-only completion leaves
        // the body unbuffered, read straight from the connection.
        var response = await Downloads.GetAsync(new Uri(DemTiles, name[..3] + "/" + name + ".hgt.gz"), HttpCompletionOption.ResponseHeadersRead, cancel);
        // Both statuses are taken as a missing tile, so a caller gets null rather than an
        // exception.
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            // Nothing is returned that would hold the response, so it is released here.
            response.Dispose();
            return null;
        }

        // On success the response is deliberately left open: the returned stream reads from it,
        // and the caller owns disposing that stream.
        try
        {
            // Any other failure, such as a server error, throws instead of returning null, so a
            // caller never mistakes it for a tile with no data.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancel);
        }
        catch
        {
            // Released before rethrowing, since no stream escapes to close it later.
            response.Dispose();
            throw;
        }
    }
}
