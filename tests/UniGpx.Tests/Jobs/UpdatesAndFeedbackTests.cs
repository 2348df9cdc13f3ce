/*
 * Drives the app headlessly through Settings and the map's feedback corner. It checks that a
 * source build shows the dev channel, that a check for updates gets the from-source answer with
 * the update action hidden, and that the corner holds one runnable feedback button.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 21: Settings' "Check for updates" on a build from source, and the feedback corner.</summary>
public class UpdatesAndFeedbackTests
{
    [AvaloniaFact]
    public async Task ABuildFromSourceSaysSoAndTheFeedbackCornerIsThere()
    {
        using var desk = new Desk();
        await desk.Start();

        var view = SettingsTests.Gear(desk);
        Assert.Equal(desk.Shell.Strings["Settings.Channel.dev"], SettingsTests.Named<TextBlock>(view, "SettingsUpdateChannel").Text);
        SettingsTests.Click(SettingsTests.Named<Button>(view, "SettingsCheckForUpdates"));
        Assert.Equal(desk.Shell.Strings["Update.FromSource"], SettingsTests.Named<TextBlock>(view, "SettingsUpdateResult").Text);
        Assert.False(SettingsTests.Named<Button>(view, "SettingsUpdateAction").IsVisible);

        // The corner's content must be a panel with exactly one child, and that child must be a
        // button; Single throws on zero children or on several.
        var feedback = Assert.IsType<Button>(Assert.IsAssignableFrom<Panel>(desk.Window.MapView.FeedbackCorner.Content).Children.Single());
        Assert.Equal(desk.Shell.Strings["Command.SendFeedback"], ToolTip.GetTip(feedback));
        Assert.True(feedback.Command!.CanExecute(null));
        feedback.Command.Execute(null);
    }
}
