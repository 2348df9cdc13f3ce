using System.Security.Cryptography;
using System.Text;
using GpxTool.Providers.Library;
using GpxTool.Shell;
using LibGit2Sharp;

namespace GpxTool.Providers.History;

/// <summary>
/// The library's history: a git repository in the library's own folder, a commit per version
/// of a file. Saved versions go on the repository's current branch, where any git tool reads
/// them. The versions recorded while a file is being edited go on a line of their own
/// (<c>refs/unigpx/unsaved/…</c>), so the branch never holds what was never written; when the
/// file is saved, or its edits are given up, that line is set aside (<c>refs/unigpx/aside/…</c>)
/// and stays in the file's timeline.
/// </summary>
public sealed class TrackHistory : IDisposable
{
    private const string UnsavedLines = "refs/unigpx/unsaved/";
    private const string AsideLines = "refs/unigpx/aside/";
    /// <summary>The notes a version's name is kept in (<c>refs/notes/unigpx</c>), so naming rewrites no commit.</summary>
    private const string Names = "unigpx";

    /// <summary>A move is told by the same content leaving one name and arriving at another - not by git's guess.</summary>
    private static readonly CompareOptions Exact = new() { Similarity = SimilarityOptions.None };

    private readonly Repository _repository;
    private readonly string _root;
    /// <summary>The unsaved lines this run wrote: never offered back to it, and set aside when it ends.</summary>
    private readonly HashSet<string> _unsavedHere = new(StringComparer.Ordinal);
    /// <summary>The inspector reads versions off the UI thread while edits are recorded on it.</summary>
    private readonly Lock _gate = new();

    private TrackHistory(string root)
    {
        _root = Path.GetFullPath(root);
        _repository = new Repository(_root);
    }

    /// <summary>Opens the history of a library that is ours, making its repository where there is none.</summary>
    public static TrackHistory OpenOrCreate(string root)
    {
        if (!Repository.IsValid(root)) Repository.Init(root);
        LibraryMarker.Mark(root);
        return new TrackHistory(root);
    }

    /// <summary>Takes over a repository someone else made: every commit in it stays, and ours go on top.</summary>
    public static TrackHistory Adopt(string root)
    {
        LibraryMarker.Mark(root);
        return new TrackHistory(root);
    }

    /// <summary>
    /// Starts a history of our own. A repository already here is never deleted: it is moved
    /// aside into a hidden folder of the library, whose path comes back (null when there was none).
    /// </summary>
    public static (TrackHistory History, string? Kept) StartFresh(string root)
    {
        var git = Path.Combine(root, ".git");
        string? kept = null;
        if (Directory.Exists(git))
        {
            kept = Path.Combine(Path.GetFullPath(root), $".git-kept-{DateTime.Now:yyyyMMdd-HHmmss}");
            Directory.Move(git, kept);
        }
        Repository.Init(root);
        LibraryMarker.Mark(root);
        return (new TrackHistory(root), kept);
    }

    /// <summary>
    /// Records the file as it is on disk - nothing when the latest version already holds it.
    /// Its unsaved versions, saved now or overtaken, are set aside first. An important version
    /// is named with its description. A file outside the library is not the history's.
    /// </summary>
    public TrackVersion? Record(string path, string description, bool important)
    {
        lock (_gate)
        {
            if (Relative(path) is not { } name) return null;
            SetAsideLine(UnsavedLines + Key(name));
            var bytes = File.ReadAllBytes(path);
            var head = _repository.Head.Tip;
            if (head?[name]?.Target.Id == BlobId(bytes)) return null;
            var blob = Blob(bytes);
            var commit = Commit(head, description, tree => tree.Add(name, blob, Mode.NonExecutableFile));
            Advance(commit);
            _repository.Index.Add(blob, name, Mode.NonExecutableFile);
            _repository.Index.Write();
            if (important) Note(commit.Id, description);
            return Version(commit, moved: false, unsaved: false);
        }
    }

    /// <summary>Records a file just laid out, so the edit after it shows only what was edited.</summary>
    public TrackVersion? RecordFormatted(string path) => Record(path, "Laid out", important: false);

    /// <summary>
    /// Records what a file holds while it is being edited, without it being written: a version
    /// on the file's unsaved line - nothing when that line, or the file's latest version, already
    /// holds these bytes.
    /// </summary>
    public TrackVersion? RecordUnsaved(string path, byte[] data, string description)
    {
        lock (_gate)
        {
            if (Relative(path) is not { } name) return null;
            var line = UnsavedLines + Key(name);
            var tip = Tip(line) ?? _repository.Head.Tip;
            if (tip?[name]?.Target.Id == BlobId(data)) return null;
            var blob = Blob(data);
            var commit = Commit(tip, description, tree => tree.Add(name, blob, Mode.NonExecutableFile));
            _repository.Refs.Add(line, commit.Id, allowOverwrite: true);
            _unsavedHere.Add(line);
            return Version(commit, moved: false, unsaved: true);
        }
    }

    /// <summary>
    /// Records that a file moved: the version it had goes to its new path unchanged, which is
    /// what lets its timeline follow it back. Nothing for a file the history never held.
    /// </summary>
    public TrackVersion? RecordRename(string from, string to)
    {
        lock (_gate)
        {
            var head = _repository.Head.Tip;
            if (Relative(from) is not { } was || Relative(to) is not { } now
                || head?[was] is not { Target: Blob blob } held) return null;
            var commit = Commit(head, $"Moved from {was}", tree => tree.Remove(was).Add(now, blob, held.Mode));
            Advance(commit);
            _repository.Index.Remove(was);
            _repository.Index.Add(blob, now, held.Mode);
            _repository.Index.Write();
            return Version(commit, moved: true, unsaved: false);
        }
    }

    /// <summary>The library's GPX files the history does not hold yet, recorded together as one version. Returns their paths.</summary>
    public IReadOnlyList<string> RecordArrivals()
    {
        lock (_gate)
        {
            var head = _repository.Head.Tip;
            var arrived = LibraryMarker.TrackFiles(_root)
                .Select(path => (Path: path, Name: Relative(path)!))
                .Where(file => head?[file.Name] is null)
                .Select(file => (file.Path, file.Name, Blob: Blob(File.ReadAllBytes(file.Path))))
                .ToList();
            if (arrived.Count == 0) return [];
            var commit = Commit(head, arrived.Count == 1 ? $"Arrived: {arrived[0].Name}" : $"Arrived: {arrived.Count} files",
                tree => arrived.ForEach(file => tree.Add(file.Name, file.Blob, Mode.NonExecutableFile)));
            Advance(commit);
            arrived.ForEach(file => _repository.Index.Add(file.Blob, file.Name, Mode.NonExecutableFile));
            _repository.Index.Write();
            return [.. arrived.Select(file => file.Path)];
        }
    }

    /// <summary>
    /// Gives up a file's unsaved versions without losing them: their line is set aside, stays in
    /// the file's timeline, and is not offered back. Returns the last of them, null when there
    /// were none.
    /// </summary>
    public TrackVersion? SetAside(string path)
    {
        lock (_gate) return Relative(path) is { } name ? SetAsideLine(UnsavedLines + Key(name)) : null;
    }

    /// <summary>
    /// The files a run that did not end left unsaved versions of - a run that ends sets its own
    /// aside - where the file does not already hold them.
    /// </summary>
    public IReadOnlyList<UnsavedFile> Unsaved()
    {
        lock (_gate)
        {
            var left = new List<UnsavedFile>();
            foreach (var line in Lines(UnsavedLines).Where(l => !_unsavedHere.Contains(l.CanonicalName)))
            {
                var tip = (Commit)line.ResolveToDirectReference().Target;
                // A line changes one file, in every commit of it.
                var change = _repository.Diff.Compare<TreeChanges>(tip.Parents.FirstOrDefault()?.Tree, tip.Tree, Exact).Single();
                var path = Path.Combine(_root, change.Path.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path) && BlobId(File.ReadAllBytes(path)) == change.Oid) continue;
                left.Add(new(path, Version(tip, moved: false, unsaved: true)));
            }
            return left;
        }
    }

    /// <summary>A file's bytes at one of its versions - under whichever name it had then - or null when that version does not hold it.</summary>
    public byte[]? Read(string path, string id)
    {
        lock (_gate)
        {
            if (Relative(path) is not { } name) return null;
            var (commit, then, _) = Timeline(name).FirstOrDefault(v => v.Commit.Sha == id);
            if (commit?[then]?.Target is not Blob blob) return null;
            using var content = blob.GetContentStream();
            using var bytes = new MemoryStream();
            content.CopyTo(bytes);
            return bytes.ToArray();
        }
    }

    /// <summary>A file's timeline, newest first, followed back through its moves, unsaved versions included.</summary>
    public IReadOnlyList<TrackVersion> Versions(string path)
    {
        lock (_gate) return Relative(path) is { } name ? [.. Timeline(name).Select(v => v.Version)] : [];
    }

    /// <summary>Names a version; false when the history does not hold it.</summary>
    public bool Name(string id, string name)
    {
        lock (_gate)
        {
            if (_repository.Lookup<Commit>(id) is not { } commit) return false;
            Note(commit.Id, name);
            return true;
        }
    }

    /// <summary>
    /// The run ends: whatever it recorded unsaved is set aside - kept in the history, and not
    /// offered back as the work of a run that never ended.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var line in _unsavedHere.ToList()) SetAsideLine(line);
            _repository.Dispose();
        }
    }

    /// <summary>
    /// Every version of the file now called <paramref name="name"/>, newest first, with the name
    /// it had in each: the branch's commits that changed it, followed back through its moves until
    /// it arrived, and the unsaved lines' commits under any name it has had.
    /// </summary>
    private List<(Commit Commit, string Name, TrackVersion Version)> Timeline(string name)
    {
        var found = new List<(Commit Commit, string Name, TrackVersion Version)>();
        var head = _repository.Head.Tip;
        var current = name;
        var had = new List<string> { name };
        if (head is not null)
            foreach (var commit in Walk(head, null))
            {
                var parent = commit.Parents.FirstOrDefault();
                if (commit[current] is not { } entry || parent?[current]?.Target.Id == entry.Target.Id) continue;
                var from = parent?[current] is not null || parent is null ? null
                    : _repository.Diff.Compare<TreeChanges>(parent.Tree, commit.Tree, Exact).Deleted
                        .FirstOrDefault(d => d.OldOid == entry.Target.Id)?.OldPath;
                found.Add((commit, current, Version(commit, moved: from is not null, unsaved: false)));
                if (parent?[current] is not null) continue;
                // The file arrived here: before it, the name was another file's, or nobody's.
                if (from is null) break;
                had.Add(current = from);
            }

        var lines = Lines("refs/unigpx/").Select(l => l.ResolveToDirectReference().Target).ToList();
        if (lines.Count > 0)
            foreach (var commit in Walk(lines, head))
            {
                var parent = commit.Parents.FirstOrDefault();
                if (had.FirstOrDefault(n => commit[n] is { } entry && parent?[n]?.Target.Id != entry.Target.Id) is { } then)
                    found.Add((commit, then, Version(commit, moved: false, unsaved: true)));
            }
        return [.. found.OrderByDescending(v => v.Version.When)];
    }

    /// <summary>The commits reachable from <paramref name="from"/> and not from <paramref name="besides"/>, children before their parents.</summary>
    private IEnumerable<Commit> Walk(object from, object? besides) =>
        _repository.Commits.QueryBy(new CommitFilter
        {
            IncludeReachableFrom = from,
            ExcludeReachableFrom = besides,
            SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time,
        });

    private TrackVersion? SetAsideLine(string line)
    {
        if (Tip(line) is not { } tip) return null;
        _repository.Refs.Add(AsideLines + tip.Sha, tip.Id, allowOverwrite: true);
        _repository.Refs.Remove(line);
        _unsavedHere.Remove(line);
        return Version(tip, moved: false, unsaved: true);
    }

    /// <summary>A commit on <paramref name="parent"/> whose tree is the parent's, changed.</summary>
    private Commit Commit(Commit? parent, string message, Action<TreeDefinition> change)
    {
        var tree = parent is null ? new TreeDefinition() : TreeDefinition.From(parent);
        change(tree);
        var author = new Signature(Product.Name, Product.Contact, DateTimeOffset.Now);
        return _repository.ObjectDatabase.CreateCommit(author, author, message,
            _repository.ObjectDatabase.CreateTree(tree), parent is null ? [] : [parent], prettifyMessage: true);
    }

    /// <summary>Moves the current branch to the commit - the branch is born there in a new repository.</summary>
    private void Advance(Commit commit)
    {
        var head = _repository.Refs.Head;
        if (head.ResolveToDirectReference() is { } tip) _repository.Refs.UpdateTarget(tip, commit.Id);
        else _repository.Refs.Add(head.TargetIdentifier, commit.Id);
    }

    private TrackVersion Version(Commit commit, bool moved, bool unsaved)
    {
        var named = _repository.Notes[Names, commit.Id];
        return new(commit.Sha, commit.Author.When, named?.Message.TrimEnd() ?? commit.MessageShort,
            named is not null, moved, unsaved);
    }

    private void Note(ObjectId id, string name)
    {
        var author = new Signature(Product.Name, Product.Contact, DateTimeOffset.Now);
        _repository.Notes.Add(id, name, author, author, Names);
    }

    private Commit? Tip(string line) => _repository.Refs[line]?.ResolveToDirectReference()?.Target as Commit;

    private List<Reference> Lines(string prefix) =>
        [.. _repository.Refs.Where(r => r.CanonicalName.StartsWith(prefix, StringComparison.Ordinal))];

    private Blob Blob(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        return _repository.ObjectDatabase.CreateBlob(stream);
    }

    /// <summary>The id git gives these bytes - asked before anything is written, to tell whether anything needs to be.</summary>
    private static ObjectId BlobId(byte[] bytes) =>
        new(SHA1.HashData([.. Encoding.ASCII.GetBytes($"blob {bytes.Length}\0"), .. bytes]));

    /// <summary>A file's unsaved line's name: its path hashed, since a ref name cannot hold every file name.</summary>
    private static string Key(string name) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(name)));

    /// <summary>A path as the repository names it, null for one outside the library.</summary>
    private string? Relative(string path)
    {
        var relative = Path.GetRelativePath(_root, Path.GetFullPath(path));
        return relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative)
            ? null : relative.Replace('\\', '/');
    }
}
