/*
 * Opens the settings through the map view's gear button and checks the pane's tabs, a refusal,
 * Validate and an outside edit of the settings file. Gear, Named and Click are internal so that
 * other tests can drive the same pane. The test first writes a keys file that unbinds one command.
 * It then refuses a non-hex accent and validates good values. Finally it checks the written file,
 * the applied values, the restart question and a change made to the file from outside.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GpxTool.Shell.Views;

namespace GpxTool.Tests.Jobs;

/// <summary>Job 18: the gear's settings - the tabs, a refusal, Validate writing and applying, an outside edit, the language's restart, the keyboard map.</summary>
public class SettingsTests
{
    /// <summary>Opens the settings with the gear, as the user does.</summary>
    internal static SettingsView Gear(Desk desk)
    {
        // Raising ClickEvent runs the button's click handlers directly, with no pointer input
        // needed.
        desk.Window.MapView.SettingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Desk.Settle();
        // IsType fails the test unless the host now shows a SettingsView.
        return Assert.IsType<SettingsView>(desk.Window.SettingsHost.Content);
    }

    /// <summary>A control of the settings by its name, on whichever tab it is.</summary>
    internal static T Named<T>(SettingsView view, string name) where T : Control =>
        view.GetLogicalDescendants().OfType<T>().Distinct().Single(c => c.Name == name);

    internal static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Desk.Settle();
    }

    [AvaloniaFact]
    public async Task TheGearRefusesWritesAppliesAndFollowsAnOutsideEdit()
    {
        using var desk = new Desk();
        // An empty value for file.save unbinds it, so the log reports 9 commands with only 8
        // bound.
        File.WriteAllText(Path.Combine(desk.Folder, "settings.keys.ini"), "[keys]\nfile.save =\n");
        await desk.Start();
        Assert.Contains(desk.Log, line => line.EndsWith("settings.keys.ini (9 commands, 8 bound)"));

        var view = Gear(desk);
        Assert.True(desk.Window.SettingsHost.IsVisible);
        Assert.Equal(7, Named<TabControl>(view, "SettingsTabs").ItemCount);
        var validate = Named<Button>(view, "SettingsValidate");
        var accent = Named<TextBox>(view, "SettingsAccent");
        accent.Text = "orange";
        // A non-hex accent disables Validate, and the button's tooltip carries the reason.
        Assert.False(validate.IsEnabled);
        Assert.Equal(desk.Shell.Strings["Refusal.AccentNotHex"], ToolTip.GetTip(validate));

        accent.Text = "#3D8BFD";
        Named<NumericUpDown>(view, "SettingsZoomSpeed").Value = 1.5m;
        Named<CheckBox>(view, "SettingsShowConsole").IsChecked = false;
        Named<ComboBox>(view, "SettingsLanguage").SelectedItem = "en";
        // Validate closes the pane, writes each changed value and the library path to the settings
        // file, and applies them.
        Click(validate);

        Assert.False(desk.Window.SettingsHost.IsVisible);
        var written = File.ReadAllText(desk.SettingsPath);
        Assert.Contains("accent = #3D8BFD", written);
        Assert.Contains("zoom speed = 1.5", written);
        Assert.Contains("console = false", written);
        Assert.Contains($"library = {desk.Library}", written);
        Assert.Equal(("#3D8BFD", 1.5), (desk.Shell.Settings.Accent, desk.Shell.Settings.ZoomSpeed));
        // Console = false means the console view is no longer inside a visible tab.
        Assert.False(desk.Window.ConsoleView.Parent is TabItem { IsVisible: true });
        // Changing the language asks about a restart, and it is put off here.
        Assert.Equal(desk.Shell.Strings["Question.RestartLanguage"], desk.Parts.Questions.Text);
        desk.Answer("Answer.NotNow");

        // An edit made outside, once the file has settled.
        File.WriteAllText(desk.SettingsPath, written.Replace("accent = #3D8BFD", "accent = #2EA043"));
        // Until waits for the watcher to take up the outside edit; the library root is left as it
        // was.
        await Desk.Until(() => desk.Shell.Settings.Accent == "#2EA043");
        Assert.Equal("#2EA043", desk.Shell.Settings.Accent);
        Assert.Equal(desk.Library, desk.Shell.Settings.LibraryRoot);
    }
}
