using Avalonia.Headless.XUnit;
using Welviro.Crash;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 20: a run that never closed is offered at the next start - send, show, don't send.</summary>
public class CrashReportTests
{
    [AvaloniaFact]
    public async Task TheNextStartOffersTheReportShowsItAndDeletesItWhenNotSent()
    {
        using var desk = new Desk
        {
            // The next start as Program makes it: the last console kept, the reporting opened.
            With = options =>
            {
                // The lambda runs once the desk starts. By then the console of the run before has
                // been written below, so the rotation moves it aside before the new run writes.
                CrashReport.RotateLog(options.ConsoleLogPath!, options.PreviousConsoleLogPath!);
                return options with { Crashes = CrashReport.Open(options.CrashPath!, options.MarkerPath!, "source", "test"), ConsoleLog = options.ConsoleLogPath };
            },
        };
        // The run before: its console, and the marker it never removed.
        File.WriteAllLines(Path.Combine(desk.Folder, "settings.console.log"), ["a line of the run that never closed"]);
        // Opened and never closed, this leaves the marker behind. The next start reads that as a
        // run that never closed.
        CrashReport.Open(Path.Combine(desk.Folder, "settings.crash.txt"), Path.Combine(desk.Folder, "settings.running"), "source", "test");
        await desk.Start();

        var bar = desk.Window.MapView.QuestionBar;
        Assert.Equal(desk.Shell.Strings["Question.CrashUnclean"], bar.QuestionText.Text);
        Assert.Equal(["Send", "Show", "Don't send"], new[] { bar.Answer1, bar.Answer2, bar.Answer3 }.Select(b => b.Content));
        var report = Path.Combine(desk.Folder, "settings.crash.report.txt");
        // The report is built from the rotated console of the run before.
        Assert.Contains("a line of the run that never closed", File.ReadAllText(report));

        // Show leaves the question standing, so one of the other two answers can still be given.
        desk.Answer("Answer.Show");
        Assert.Equal(desk.Shell.Strings["Question.CrashUnclean"], desk.Parts.Questions.Text);
        desk.Answer("Answer.DontSend");
        Assert.Null(desk.Parts.Questions.Text);
        // Don't send removes the report file as well as the question.
        Assert.False(File.Exists(report));
        Assert.Contains(desk.Log, line => line.EndsWith("crash report: not sent, and deleted."));
    }
}
