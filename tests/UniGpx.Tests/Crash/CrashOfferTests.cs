using System.Globalization;
using GpxTool.Providers.Map;
using GpxTool.Providers.Strings;
using GpxTool.Shell;
using GpxTool.Shell.ViewModels;
using Welviro.Crash;

namespace GpxTool.Tests.Crash;

/// <summary>
/// Each test starts from a previous run that left a 150-line console and a marker it never removed,
/// then starts again and answers the offer.
/// </summary>
public sealed class CrashOfferTests : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("unigpx-crash-").FullName;
    private readonly IStrings _strings = new ResourceStrings(CultureInfo.InvariantCulture);
    private readonly ShellOptions _options;
    /// <summary>
    /// /took answers 200 and /busy answers 503, so the relay can be made to accept or to refuse.
    /// </summary>
    private readonly LoopbackServer _relay = new(new()
    {
        ["/took"] = (200, []),
        ["/busy"] = (503, []),
    });

    public CrashOfferTests()
    {
        _options = new ShellOptions(Path.Combine(_folder, "settings.ini"));
        // The run before: its console, and a marker it never removed.
        File.WriteAllLines(_options.ConsoleLogPath!, Enumerable.Range(1, 150).Select(i => $"line {i}"));
        // Opened and never ended, so this run's marker stays behind, as after a run that died.
        CrashReport.Open(_options.CrashPath!, _options.MarkerPath!, "2026.3", "test");
    }

    public void Dispose()
    {
        _relay.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>The next start as the program makes it: the log rotated, the reporting opened, the offer made.</summary>
    private (Questions Questions, ShellViewModel Shell) Start(Uri endpoint)
    {
        CrashReport.RotateLog(_options.ConsoleLogPath!, _options.PreviousConsoleLogPath!);
        var crashes = CrashReport.Open(_options.CrashPath!, _options.MarkerPath!, "2026.3", "test");
        var shell = new ShellViewModel(_strings, _options with { Crashes = crashes }, new SkiaTrackRenderer());
        var questions = new Questions(_ => { });
        // Work handed off for the UI thread runs inline, and the other callbacks are ignored.
        new CrashOffer(shell, questions, _ => { }, run => run(), _ => { }, Http, endpoint).Offer();
        // This run counts as ended, so it is not itself offered on the next start.
        crashes.Ended();
        return (questions, shell);
    }

    private static async Task Answer(Questions questions, ShellViewModel shell, string answer)
    {
        questions.Answer(questions.Answers.ToList().FindIndex(a => a.Caption == answer));
        // Waits up to ten seconds, in 50 ms steps, while the status still says the report is being
        // sent. After that it returns anyway and the assertion decides.
        for (var waited = 0; waited < 10_000 && shell.Status == shell.Strings["Status.ReportSending"]; waited += 50)
            await Task.Delay(50);
    }

    [Fact]
    public async Task ACrashOfTheLastRunIsOfferedAndSentWithTheTailOfItsConsole()
    {
        // What the hook writes as the process dies.
        File.WriteAllText(_options.CrashPath!, "System.InvalidOperationException: the map fell over");

        var (questions, shell) = Start(new Uri(_relay.Address, "took"));
        Assert.Equal(_strings["Question.CrashCaught"], questions.Text);
        await Answer(questions, shell, _strings["Answer.Send"]);

        Assert.Equal(_strings["Status.ReportSent"], shell.Status);
        var sent = Assert.Single(_relay.Posted);
        Assert.Contains("the map fell over", sent);
        var lines = sent.Split(Environment.NewLine);
        // Only the last 100 console lines travel with the report.
        Assert.Equal(["line 51", "line 150"], [lines.First(l => l.StartsWith("line ")), lines.Last(l => l.StartsWith("line "))]);
        // Once a report is sent, the next start has nothing to ask.
        Assert.Null(Start(new Uri(_relay.Address, "took")).Questions.Text);
    }

    [Fact]
    public async Task AReportNotTakenIsKeptAndOfferedAgain()
    {
        var (questions, shell) = Start(new Uri(_relay.Address, "busy"));
        // No crash file is written here, only the leftover marker, so the question is about an
        // unclean end rather than a caught crash.
        Assert.Equal(_strings["Question.CrashUnclean"], questions.Text);
        await Answer(questions, shell, _strings["Answer.Send"]);
        Assert.Equal(_strings["Status.ReportKept"], shell.Status);
        // A refused report is kept and offered again, even when the relay would now take it.
        Assert.Equal(_strings["Question.CrashUnclean"], Start(new Uri(_relay.Address, "took")).Questions.Text);
    }
}
