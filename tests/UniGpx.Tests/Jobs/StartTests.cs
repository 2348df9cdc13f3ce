/*
 * Checks three kinds of start. A --settings switch with no path makes Program.Main return 2 and
 * write its reason to standard error. A track given on the command line opens, and closing the
 * window writes settings.state.ini so that the next start reopens it at the same size. A malformed
 * settings file is logged, and the program runs on defaults with no store.
 */
using Avalonia.Headless.XUnit;
using GpxTool.Shell;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 1: the start - the command line, the settings, and the session the last run left.</summary>
public class StartTests
{
    [Fact]
    public void SettingsWithoutAPathExitsTwoWithItsReason()
    {
        var error = new StringWriter();
        var was = Console.Error;
        // Standard error is redirected to capture Main's message, and the finally block restores
        // it even when Main throws.
        Console.SetError(error);
        try
        {
            Assert.Equal(2, Program.Main(["--settings"]));
        }
        finally
        {
            Console.SetError(was);
        }
        Assert.Contains("--settings needs a path", error.ToString());
    }

    [AvaloniaFact]
    public async Task ATrackOnTheCommandLineOpensAndTheNextStartRestoresTheSession()
    {
        using var desk = new Desk();
        var track = desk.Track("Walk.gpx", Desk.Line(20));
        await desk.Start(track);
        Assert.Equal(["Walk"], desk.Shell.Open.Select(o => o.Name));
        Assert.Contains(desk.Log, line => line.Contains("  started in"));
        // The window is made Normal first, so the width and height set here are the size the
        // session saves and restores.
        desk.Window.WindowState = Avalonia.Controls.WindowState.Normal;
        desk.Window.Width = 911;
        desk.Window.Height = 677;
        desk.Window.Close();
        Assert.True(File.Exists(Path.Combine(desk.Folder, "settings.state.ini")));

        // This second start gets no track, so Walk can only come back from the saved session.
        await desk.Start();

        Assert.Equal(["Walk"], desk.Shell.Open.Select(o => o.Name));
        Assert.Equal((911, 677), (desk.Window.Width, desk.Window.Height));
    }

    [AvaloniaFact]
    public async Task AMalformedSettingsFileIsLoggedAndTheDefaultsRun()
    {
        using var desk = new Desk("this line is no setting\n");
        await desk.Start();

        Assert.Contains(desk.Log, line => line.Contains("  ! running on defaults"));
        // Running on defaults leaves the shell with no store.
        Assert.Null(desk.Shell.Store);
    }
}
