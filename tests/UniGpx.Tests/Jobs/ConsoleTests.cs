/*
 * Runs the app headless and drives the Console tab's copy, copy-all and clear commands. Results
 * are read from the window's clipboard and from the log file written beside the settings.
 */
using Avalonia.Headless.XUnit;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 19: the Console tab - its lines, copy, copy all and clear, and its file beside the settings.</summary>
public class ConsoleTests
{
    [AvaloniaFact]
    public async Task TheConsoleCopiesClearsAndKeepsItsFileBesideTheSettings()
    {
        using var desk = new Desk { With = options => options with { ConsoleLog = options.ConsoleLogPath } };
        await desk.Start();
        desk.Window.BottomTabs.SelectedIndex = 1;
        var console = desk.Window.ConsoleView;
        var record = console.Record!;
        // Finds the command by id and refreshes the record so its refusal is current. It returns
        // the refusal text instead of running; otherwise it runs the command and returns the
        // clipboard text.
        string Run(string id)
        {
            var command = record.Commands.Single(c => c.Id == id);
            record.Refresh();
            if (command.Refusal is { } refusal) return refusal;
            command.Run();
            Desk.Settle();
            return desk.Window.Clipboard!.GetTextAsync().Result ?? "";
        }

        Assert.Contains(desk.Log, line => line.EndsWith("  settings: " + desk.SettingsPath));
        Assert.Equal(desk.Shell.Strings["Refusal.NoLinePicked"], Run("console.copy"));
        console.Console.Selection.Select(0);
        console.Console.Selection.Select(1);
        // The two selected lines are copied joined by the platform newline.
        Assert.Equal(string.Join(Environment.NewLine, desk.Log.Take(2)), Run("console.copy"));
        Assert.Equal(string.Join(Environment.NewLine, desk.Log), Run("console.copyAll"));

        var lines = desk.Log.ToArray();
        Run("console.clear");
        Assert.Empty(desk.Log);
        Assert.Equal(desk.Shell.Strings["Refusal.ConsoleEmpty"], Run("console.copyAll"));
        // Clear empties only the in-memory log, and the file still holds every line from before.
        Assert.Equal(lines, File.ReadAllLines(Path.Combine(desk.Folder, "settings.console.log")));
    }
}
