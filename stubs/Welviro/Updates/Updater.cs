// Stands in for Welviro.Updates' updater, part of the maker's own library, which is not to be had
// here: only what the program and its update check call, written from them.
// The feed is a folder on a web server. Its "index.txt" lists the builds, one a line, fields
// separated by spaces, "#" starting a comment:
//   flavour channel version sha256 file
//   portable main 2026.3 9f86d0...0a08 main/UniGpx-2026.3-portable
// "file" is relative to the feed; "sha256" is the file's SHA-256 in hex.
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace Welviro.Updates;

/// <summary>Looks for a newer build of the running one on its feed, and puts it in place of the executable.</summary>
public static class Updater
{
    /// <summary>A newer build on the feed.</summary>
    public sealed record Offer(string Version, string Channel, string File, string Sha256);

    /// <summary>The executable an update replaces; <c>null</c> for a build that is not installed as one.</summary>
    public static string? ExePath { get; set; }

    /// <summary>Set when the person asked to restart into the update, for the program to start itself again on its way out.</summary>
    public static bool RestartRequested { get; set; }

    /// <summary>The flavour a build was named as; <c>null</c> for one that was never named.</summary>
    public static string? FlavourOf(Assembly assembly) => AppVersion.Metadata(assembly, "Flavour");

    /// <summary>Removes what the last update left beside the executable: the copy it replaced, a download it never finished.</summary>
    public static void CleanUp(string exe)
    {
        File.Delete(exe + ".old");
        File.Delete(exe + ".new");
    }

    /// <summary>The newest build of <paramref name="flavour"/> on <paramref name="channel"/>, or <c>null</c> when the running one is the newest.</summary>
    public static async Task<Offer?> Check(HttpClient http, Uri feed, string channel, string running, string flavour, CancellationToken cancel)
    {
        var index = await http.GetStringAsync(new Uri(feed, "index.txt"), cancel);
        var newest = index.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && line[0] != '#')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length == 5 && f[0] == flavour && f[1] == channel)
            .Select(f => new Offer(f[2], f[1], f[4], f[3]))
            .MaxBy(o => o.Version, Comparer<string>.Create(AppVersion.Compare));
        return newest is not null && AppVersion.Compare(newest.Version, running) > 0 ? newest : null;
    }

    /// <summary>
    /// Downloads the build beside <paramref name="exe"/>, checks it against the feed's checksum, and
    /// only then swaps it in: a failed or corrupt download leaves the installed program as it was.
    /// </summary>
    public static async Task Apply(HttpClient http, Uri feed, Offer offer, string exe, CancellationToken cancel)
    {
        var download = exe + ".new";
        await using (var body = await http.GetStreamAsync(new Uri(feed, offer.File), cancel))
        await using (var file = File.Create(download))
            await body.CopyToAsync(file, cancel);

        await using (var file = File.OpenRead(download))
        {
            var sum = Convert.ToHexString(await SHA256.HashDataAsync(file, cancel));
            if (!sum.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                await file.DisposeAsync();
                File.Delete(download);
                throw new InvalidOperationException($"the download of {offer.Version} does not match its checksum.");
            }
        }

        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(download, File.GetUnixFileMode(exe));
        // The running executable can be renamed but not overwritten; the old copy goes at the next start.
        File.Move(exe, exe + ".old", true);
        File.Move(download, exe);
    }
}
