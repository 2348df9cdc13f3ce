// Stands in for Welviro.Ini's file watcher, part of the maker's own library, which is not to be
// had here. Written from its caller, the settings watcher.
namespace Welviro.Ini;

/// <summary>
/// Tells of an outside write to one file once the file has settled: an editor saves in several
/// steps (truncate, write, rename), and reading between them would see half a file. A write that
/// leaves the text as it was, or that is this process's own <see cref="IniFile.Write"/>, is no news.
/// </summary>
public sealed class SettledFileWatcher : IDisposable
{
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);
    private readonly string _path;
    private readonly Action<Action> _post;
    private readonly Action _changed;
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _quiet;
    private string? _seen;

    /// <summary>Throws <see cref="ArgumentException"/> where the file's folder is not there to watch.</summary>
    public SettledFileWatcher(string path, Action<Action> post, Action changed)
    {
        _path = Path.GetFullPath(path);
        _post = post;
        _changed = changed;
        _seen = File.Exists(_path) ? File.ReadAllText(_path) : null;
        _quiet = new Timer(_ => Settled());
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime,
        };
        _watcher.Changed += (_, _) => Wait();
        _watcher.Created += (_, _) => Wait();
        _watcher.Renamed += (_, _) => Wait();
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>Every event puts the reading off again, so only the last of a burst is read.</summary>
    private void Wait() => _quiet.Change(Settle, Timeout.InfiniteTimeSpan);

    private void Settled()
    {
        string text;
        try { text = File.ReadAllText(_path); }
        // Gone: nothing to read until it comes back.
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return; }
        // Still held by its writer: read again once it lets go.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Wait(); return; }
        if (text == _seen) return;
        _seen = text;
        if (IniFile.Written.TryGetValue(_path, out var ours) && ours == text) return;
        _post(_changed);
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _quiet.Dispose();
    }
}
