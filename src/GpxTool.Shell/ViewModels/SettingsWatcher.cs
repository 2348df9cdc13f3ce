using System;
using System.IO;
using GpxTool.Settings;
using Welviro.Ini;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Watches the settings file for outside edits: every event is marshalled
/// through <c>post</c>, a file that reads is handed to <c>apply</c>, and a
/// refusal is two lines in the log (one naming the cause, one saying what
/// is still in use) while the settings already in use stay.
/// </summary>
public sealed class SettingsWatcher : IDisposable
{
    private readonly SettledFileWatcher _file;

    public SettingsWatcher(string path, Action<Action> post, Action<AppSettings> apply, Action<string> log)
    {
        string full = Path.GetFullPath(path);
        _file = new SettledFileWatcher(full, post, () =>
        {
            try { apply(AppSettings.Load(full)); }
            // The settings in use stay; the two lines say why.
            catch (Exception e) { log("! " + e.Message); log("! the settings in use are kept until the file reads again."); }
        });
    }

    public void Dispose() => _file.Dispose();
}
