using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GpxTool.Providers.Strings;
using GpxTool.Shell.ViewModels;
using Welviro.Updates;

namespace GpxTool.Tests.Crash;

public sealed class UpdatesTests : IDisposable
{
    private static readonly HttpClient Http = new();
    private static readonly byte[] Build = Encoding.UTF8.GetBytes("the new build");
    private readonly string _folder = Directory.CreateTempSubdirectory("unigpx-updates-").FullName;
    private readonly IStrings _strings = new ResourceStrings(CultureInfo.InvariantCulture);
    private readonly List<string> _said = [];
    private readonly LoopbackServer _server;

    public UpdatesTests()
    {
        var sum = Convert.ToHexString(SHA256.HashData(Build));
        // Versions are compared by number, not as text: 2026.10 beats 2026.9 and 2026.4. The beta
        // channel and the installer flavour must never be offered to a portable main build. Only
        // the broken row lists a sum other than the one computed from Build, yet its file serves
        // Build all the same.
        var index = $"""
            # flavour channel version sha256 file
            portable main 2026.4 {sum} main/a
            portable main 2026.10 {sum} main/b
            portable main 2026.9 {sum} main/c
            portable beta 2026.11-beta.2 {sum} beta/d
            installer main 2027.1 {sum} main/e
            broken main 2026.11 {new string('0', 64)} main/corrupt
            """;
        _server = new LoopbackServer(new()
        {
            ["/updates/index.txt"] = (200, Encoding.UTF8.GetBytes(index)),
            ["/updates/main/b"] = (200, Build),
            ["/updates/main/corrupt"] = (200, Build),
        });
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Exe => Path.Combine(_folder, "UniGpx");

    private UpdateSource Source(string flavour, string running) =>
        new(Http, new Uri(_server.Address, "updates/"), flavour, running, Exe, "main", null);

    /// <summary>Checks from the Settings tab, which shows each report in turn; the last one shown.</summary>
    private async Task<(string Text, (string Caption, Action Run)? Action)> Check(UpdateSource source)
    {
        (string, (string, Action)?) shown = ("", null);
        // Work handed off for the UI thread runs inline.
        var updates = new UpdatesViewModel(_strings, new Questions(_ => { }), source, _ => { }, _ => { },
            run => run(), () => true, () => false, () => { }, _ => { });
        // Reports are recorded under the lock because the download that follows may report from
        // another thread.
        await updates.Check((text, action) => { lock (_said) { _said.Add(text); shown = (text, action); } });
        return shown;
    }

    private bool Said(string text)
    {
        lock (_said) return _said.Contains(text);
    }

    [Fact]
    public async Task TheNewestOfTheChannelIsOfferedOnlyWhenNewerThanTheRunningOne()
    {
        // A running version equal to the newest gets the "latest" message and no action.
        var (latest, none) = await Check(Source("portable", "2026.10"));
        Assert.Equal(_strings.Format("Update.Latest", "2026.10", "main"), latest);
        Assert.Null(none);

        // A prerelease of 2026.10 ranks below 2026.10 itself, so the release is offered.
        var (question, update) = await Check(Source("portable", "2026.10-beta.7"));
        Assert.Equal(_strings.Format("Question.Update", "2026.10", "main"), question);
        Assert.NotNull(update);
    }

    [Theory]
    [InlineData("portable", true)]
    [InlineData("broken", false)]
    public async Task AnUpdateSwapsTheExecutableOnlyWhenItsChecksumHolds(string flavour, bool sound)
    {
        File.WriteAllText(Exe, "the old build");
        // From 2026.9, portable is offered 2026.10 and broken is offered 2026.11.
        var (_, update) = await Check(Source(flavour, "2026.9"));
        update!.Value.Run();

        var done = sound ? _strings.Format("Question.RestartUpdated", "2026.10") : _strings["Status.UpdateFailed"];
        // The update runs in the background, so this waits up to ten seconds for its final report.
        for (var waited = 0; waited < 10_000 && !Said(done); waited += 50) await Task.Delay(50);
        Assert.Equal(done, _said[^1]);

        if (sound)
        {
            Assert.Equal(Build, File.ReadAllBytes(Exe));
            // The swap leaves files beside the executable. After cleaning up, only the executable
            // may remain.
            Updater.CleanUp(Exe);
            Assert.Equal([Exe], Directory.GetFiles(_folder));
        }
        else
        {
            // A checksum that fails leaves the old build in place.
            Assert.Equal("the old build", File.ReadAllText(Exe));
        }
    }
}
