namespace GpxTool.Providers.Library;

/// <summary>
/// The files and folders of a library - or of a device's data folder - as last read, and the
/// families among them: a family is a folder holding a spine, the file named like the folder,
/// and the variants beside it. Watched, it reads itself again when the folder changes on disk
/// and says so. Hidden entries - the history's repository, its marker - are never the library's.
/// </summary>
public sealed class LibraryStore : IDisposable
{
    /// <summary>How long the folder must stay still before it is read again: a save is several events.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);

    private static readonly EnumerationOptions Everything = new() { RecurseSubdirectories = true };

    private readonly string[] _leaveOut;
    private readonly FileSystemWatcher? _watcher;
    private readonly Timer? _settle;
    private readonly Lock _gate = new();
    private Snapshot _now;

    /// <summary>One reading of the folder, swapped whole so a reader never sees half of one.</summary>
    private sealed record Snapshot(
        IReadOnlyList<LibraryFile> Files, IReadOnlyList<string> Folders,
        Dictionary<string, LibraryFile> ByPath, ILookup<string, LibraryFile> ByFolder);

    /// <param name="leaveOut">Folders, relative to the root, whose files are not shown.</param>
    public LibraryStore(string root, bool watch, IEnumerable<string>? leaveOut = null)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        _leaveOut = [.. (leaveOut ?? []).Select(l => Path.GetFullPath(Path.Combine(Root, l)))];
        _now = Scan(null);
        if (!watch) return;
        _settle = new Timer(_ =>
        {
            // A folder gone or locked mid-reading keeps the last reading; the next change reads again.
            var before = _now;
            try { Rescan(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
            // What the program did itself it has read already: a rebuild then would only undo the tree's state (a name being typed).
            if (before.Files.SequenceEqual(_now.Files, ReferenceEqualityComparer.Instance) && before.Folders.SequenceEqual(_now.Folders)) return;
            Changed?.Invoke();
        });
        _watcher = new FileSystemWatcher(Root) { IncludeSubdirectories = true };
        _watcher.Created += (_, e) => Touched(e.FullPath);
        _watcher.Deleted += (_, e) => Touched(e.FullPath);
        _watcher.Changed += (_, e) => Touched(e.FullPath);
        _watcher.Renamed += (_, e) => { Touched(e.OldFullPath); Touched(e.FullPath); };
        _watcher.Error += (_, _) => _settle.Change(Settle, Timeout.InfiniteTimeSpan);
        _watcher.EnableRaisingEvents = true;
    }

    public string Root { get; }

    /// <summary>Every file shown, ordered by its path under the root.</summary>
    public IReadOnlyList<LibraryFile> Files => _now.Files;

    /// <summary>Every folder under the root, relative to it - the empty ones too, which the tree shows.</summary>
    public IReadOnlyList<string> Folders => _now.Folders;

    /// <summary>Raised, off the UI thread, once the folder has changed on disk and been read again.</summary>
    public event Action? Changed;

    /// <summary>The spine of a folder (relative to the root): the file in it named like it, or null.</summary>
    public LibraryFile? SpineOf(string folder) => SpineIn(_now, folder);

    /// <summary>
    /// The family a file belongs to, spine first: a spine or a variant brings the spine and every
    /// variant in its folder; a plain file is alone; a file not in the library, nothing.
    /// </summary>
    public IReadOnlyList<LibraryFile> FamilyOf(string path)
    {
        var now = _now;
        if (!now.ByPath.TryGetValue(Path.GetFullPath(path), out var file)) return [];
        if (SpineIn(now, file.Folder) is not { } spine || (!ReferenceEquals(spine, file) && !file.IsVariant)) return [file];
        return [spine, .. now.ByFolder[file.Folder].Where(f => f.IsVariant && !ReferenceEquals(f, spine))];
    }

    /// <summary>Reads the folder again, now.</summary>
    public void Rescan()
    {
        lock (_gate) _now = Scan(_now);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _settle?.Dispose();
    }

    private static LibraryFile? SpineIn(Snapshot now, string folder)
    {
        var name = Path.GetFileName(folder);
        return name.Length == 0 ? null
            : now.ByFolder[folder].FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A change anywhere but in a hidden entry starts the wait, or starts it again.</summary>
    private void Touched(string path)
    {
        if (Path.GetRelativePath(Root, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => part.StartsWith('.'))) return;
        _settle!.Change(Settle, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Reads the folder; a file unchanged since <paramref name="before"/> is not read again.</summary>
    private Snapshot Scan(Snapshot? before)
    {
        var folders = Directory.EnumerateDirectories(Root, "*", Everything).Where(Kept)
            .Select(d => Path.GetRelativePath(Root, d))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        var files = Directory.EnumerateFiles(Root, "*", Everything).Where(f => LibraryFile.Shown(f) && Kept(f))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var info = new FileInfo(path);
                return before?.ByPath.GetValueOrDefault(path) is { } known
                    && known.Bytes == info.Length && known.Modified == info.LastWriteTimeUtc
                    ? known : LibraryFile.Read(Root, path);
            })
            .ToList();
        return new(files, folders,
            files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase),
            files.ToLookup(f => f.Folder, StringComparer.OrdinalIgnoreCase));
    }

    private bool Kept(string path) =>
        !_leaveOut.Any(l => path.Equals(l, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(l + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
}
