using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using GpxTool.Gpx;
using GpxTool.Providers.History;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// The library panel's file work — new folders, renames, duplicates, cut and paste, deletes.
/// Deleting asks first.
/// </summary>
public sealed class LibraryFiles
{
    /// <summary>
    /// Only used in the message. Control characters are left out of the printed list, but the check
    /// still rejects them.
    /// </summary>
    private static readonly string Unusable = new(Path.GetInvalidFileNameChars()
      .Where(c => !char.IsControl(c)).ToArray());
    private readonly ShellViewModel shell;
    private readonly Action<string> log;
    private readonly AskChannel ask;
    private readonly Action refresh;
    private readonly Func<TrackHistory?> history;

    public LibraryFiles(ShellViewModel shell, Action<string> log, AskChannel ask,
        Action refresh, Func<TrackHistory?> history)
    {
        this.shell = shell;
        this.log = log;
        this.ask = ask;
        this.refresh = refresh;
        this.history = history;
        Clipboard = [];
    }

    private IStrings Strings => shell.Strings;
    public IReadOnlyList<string> Clipboard { get; private set; }

    /// <summary>Shows the picked file or folder in Explorer.</summary>
    public void Reveal(IReadOnlyList<LibraryNode> picked)
    {
        LibraryNode? node = First(picked, "reveal");
        if (node == null) return;
        ProcessStartInfo start = new("explorer.exe") { UseShellExecute = true };
        // A folder opens as itself. A file is passed as "/select," plus its path, so Explorer
        // opens the containing folder with the file selected.
        if (node.IsFolder) start.ArgumentList.Add(node.Path);
        else { start.ArgumentList.Add("/select,"); start.ArgumentList.Add(node.Path); }
        try { Process.Start(start); log($"revealed {node.Name} in Explorer."); }
        catch (Exception ex) { log($"! revealing {node.Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Copies each picked track alongside it, so an idea can be tried without breaking the original.
    /// </summary>
    public void Duplicate(IReadOnlyList<LibraryNode> picked)
    {
        // Folders are skipped rather than refused, so a mixed pick still duplicates its files.
        List<LibraryNode> files = [.. picked.Where(n => !n.IsFolder)];
        if (files.Count == 0) { log("duplicate: pick a file - a folder is not duplicated."); return; }
        foreach (LibraryNode node in files)
        {
            // Each file has its own try, so one failure is logged and the rest still copy.
            try
            {
                // The spine of a family duplicates the whole family folder, not the file alone.
                string? family = FamilyFolderOf(node);
                if (family != null) DuplicateFamily(node, family);
                else
                {
                    string copy = FreeName(node.Path);
                    File.Copy(node.Path, copy);
                    log($"duplicated {node.Name} as {Path.GetFileNameWithoutExtension(copy)}.");
                    refresh();
                }
            }
            catch (Exception ex) { log($"! duplicating {node.Name}: {ex.Message}"); }
        }
    }

    /// <summary>Copies a whole family under a name no track yet holds.</summary>
    private void DuplicateFamily(LibraryNode spine, string family)
    {
        string parent = Path.GetDirectoryName(family)!;
        // The new folder takes the first family name still free in the parent folder.
        string name = TrackFile.Free(parent, Path.GetFileName(family));
        string copy = Path.Combine(parent, name);
        CopyFolder(family, copy);

        // The copy of the spine takes the new family's name, and a formatted one carries
        // that name in its tracks too.
        string copiedSpine = Path.Combine(copy, name + Path.GetExtension(spine.Path));
        // The copied spine is renamed after the new folder, so it is still recognised as that
        // family's spine.
        File.Move(Path.Combine(copy, Path.GetFileName(spine.Path)), copiedSpine);
        if (spine.File!.IsFormatted)
        {
            GpxDocument document = GpxDocument.Load(copiedSpine);
            // Only tracks that already have a name element get the new name. Tracks without one
            // are left as they are.
            foreach (XElement trk in document.Xml.Root!.Children("trk"))
            {
                XElement? named = trk.Child("name");
                if (named != null) named.Value = name;
            }
            document.Save(copiedSpine);
        }
        log($"duplicated the family {spine.Name} as {name}.");
        refresh();
    }

    /// <summary>
    /// Copies files first, then recurses into subfolders. File.Copy does not overwrite, so a file
    /// already at the destination makes the copy throw.
    /// </summary>
    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string folder in Directory.EnumerateDirectories(from))
            CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>
    /// The folder a picked file's family lives in, when the file is its family's spine, or null.
    /// A family moves, renames and goes as a whole.
    /// </summary>
    public string? FamilyFolderOf(LibraryNode node)
    {
        LibraryFile? file = node.File;
        // Null when no library is open, when the folder has no spine, or when this file is not
        // that spine, such as a variant.
        if (file == null || shell.Store?.SpineOf(file.Folder) is not { } spine
            || !Paths.Same(spine.Path, file.Path)) return null;
        // The family folder is the folder that holds the spine.
        return Path.GetDirectoryName(file.Path);
    }

    /// <summary>True for a family's extra adjustment, which the library shows inside its spine's row.</summary>
    public bool IsVariantRow(LibraryNode node) =>
        node.File is { IsVariant: true } file && shell.Store?.SpineOf(file.Folder) is not null;

    /// <summary>A duplicate's name: the first of this name, then this name and a number, that no file holds yet.</summary>
    internal static string FreeName(string path)
    {
        string folder = Path.GetDirectoryName(path)!;
        return Path.Combine(folder, TrackFile.Free(folder, Path.GetFileNameWithoutExtension(path))
            + Path.GetExtension(path));
    }

    /// <summary>
    /// Asks, then deletes each picked row — a file, a folder with everything in it, or a
    /// family with all its files. Nothing open in the workspace is deleted.
    /// </summary>
    public void Delete(IReadOnlyList<LibraryNode> picked)
    {
        if (picked.Count == 0) { log("delete: nothing is selected in the library."); return; }
        // Checked before asking, so the question is never put for something that cannot be
        // deleted.
        if (OpenAmong(picked) is { } open)
        {
            log($"delete: {open} is open in the workspace - close it first.");
            return;
        }
        // Several rows are asked about by count, a lone family by listing its files, and anything
        // else by its name.
        string subject = picked.Count != 1 ? Strings.Format("Question.DeleteMany", picked.Count)
            : FamilyFolderOf(picked[0]) is { } family
                ? Strings.Format("Question.DeleteFamily", picked[0].Name,
                    string.Join(", ", shell.Store!.FamilyOf(picked[0].Path).Select(f => f.Name)))
            : picked[0].Name;
        ask(Strings.Format("Question.Delete", subject),
            (Strings["Answer.Delete"], () => Remove(picked)),
            (Strings["Answer.KeepIt"], () => log("nothing was deleted.")));
    }

    private void Remove(IReadOnlyList<LibraryNode> picked)
    {
        // Each row has its own try, so one failed delete is logged and the rest still go.
        foreach (LibraryNode node in picked)
        {
            try
            {
                // Only the files the store lists for the family are deleted. The folder goes only
                // if nothing else is left in it.
                if (FamilyFolderOf(node) is { } family)
                {
                    foreach (LibraryFile file in shell.Store!.FamilyOf(node.Path))
                        File.Delete(file.Path);
                    if (!Directory.EnumerateFileSystemEntries(family).Any()) Directory.Delete(family);
                }
                else if (node.IsFolder) Directory.Delete(node.Path, recursive: true);
                else File.Delete(node.Path);
                log($"deleted {node.Name}.");
                refresh();
            }
            catch (Exception ex) { log($"! deleting {node.Name}: {ex.Message}"); }
        }
    }

    /// <summary>Remembers each picked file or folder for a paste elsewhere.</summary>
    public void Cut(IReadOnlyList<LibraryNode> picked)
    {
        List<string>? paths = Movable(picked, "cut");
        if (paths == null) return;
        Clipboard = paths;
        log($"cut {Clipboard.Count} {(Clipboard.Count == 1 ? "item" : "items")} - paste into a folder to move.");
    }

    /// <summary>
    /// Drops the given files and folders onto a folder of the library tree, or onto the
    /// library's own folder when <paramref name="onto"/> is null.
    /// </summary>
    public void Move(IReadOnlyList<LibraryNode> moving, LibraryNode? onto)
    {
        List<string>? paths = Movable(moving, "move");
        if (paths == null) return;
        // A device folder is not a move target. Files reach a device by sending instead.
        if (onto?.Device != null)
        { log($"move: {onto.Name} is on {onto.Device.Name} - send to the device instead."); return; }
        // With no drop target, Into gets an empty pick and returns the library root.
        string? folder = Into(onto != null ? [onto] : []);
        if (folder == null) return;
        MoveInto(paths, folder);
    }

    /// <summary>The picked rows as the paths a move takes, or null with the reason logged.</summary>
    private List<string>? Movable(IReadOnlyList<LibraryNode> picked, string verb)
    {
        if (picked.Count == 0) { log(verb + ": nothing is selected in the library."); return null; }
        if (picked.FirstOrDefault(n => n.Device != null) is { } device)
        { log($"{verb}: {device.Name} is on {device.Device!.Name} - import it instead."); return null; }
        if (picked.FirstOrDefault(IsVariantRow) is { } variant)
        { log($"{verb}: {variant.Name} is a variant - it moves with its family; {verb} the family's row."); return null; }
        // A family moves as its whole folder, not its spine alone.
        return picked.Select(n => FamilyFolderOf(n) ?? n.Path).ToList();
    }

    /// <summary>Paste the cut items into the library folder the pick lands in.</summary>
    public void Paste(IReadOnlyList<LibraryNode> picked)
    {
        if (Clipboard.Count == 0) { log("paste: nothing was cut."); return; }
        string? folder = Into(picked);
        if (folder == null) { log("paste: pick the folder to move into."); return; }
        MoveInto(Clipboard, folder);
        // The clipboard is cleared even when some moves were skipped or failed. Those items have
        // to be cut again.
        Clipboard = [];
    }

    /// <summary>
    /// Moves each path into a folder; one already there or one that would go inside itself is
    /// logged and skipped. The recent list follows every track file that moved.
    /// </summary>
    private void MoveInto(IReadOnlyList<string> paths, string folder)
    {
        foreach (string source in paths)
        {
            string name = Path.GetFileName(source);
            string to = Path.Combine(folder, name);
            try
            {
                // Moving into the folder an item already sits in is skipped, not treated as an
                // error.
                if (Paths.Same(Path.GetDirectoryName(source), folder)) { log($"! moving {name}: it is already there."); continue; }
                // Stops a folder being moved into itself or into a folder beneath it.
                if (Paths.Same(source, folder) || Paths.Under(folder, source))
                { log($"! moving {name}: a folder cannot go inside itself."); continue; }
                if (Directory.Exists(source))
                {
                    Directory.Move(source, to);
                    // The history's old paths are rebuilt from the new location. Example: moving
                    // C:\L\A to C:\L\B\A maps C:\L\B\A\x\t.gpx back to C:\L\A\x\t.gpx.
                    foreach (string file in Directory.EnumerateFiles(to, "*.gpx", SearchOption.AllDirectories))
                        history()?.RecordRename(Path.Combine(source, Path.GetRelativePath(to, file)), file);
                }
                else
                {
                    File.Move(source, to);
                    history()?.RecordRename(source, to);
                }
                // Runs after the move on disk, so open documents point at the item's new path.
                Followed(source, to);
                log($"moved {name} into {Path.GetFileName(folder)}.");
                refresh();
            }
            catch (Exception ex) { log($"! moving {name}: {ex.Message}"); }
        }
    }

    /// <summary>The folder a pick lands a new folder or a pasted item in: the library root, or the row's folder.</summary>
    private string? Into(IReadOnlyList<LibraryNode> picked)
    {
        if (shell.Store == null) return null;
        if (picked.Count == 0) return shell.Store.Root;
        LibraryNode node = picked[0];
        // A picked file lands the item in the folder that holds it.
        return node.IsFolder ? node.Path : Path.GetDirectoryName(node.Path);
    }

    /// <summary>
    /// Renames the row on disk to <paramref name="typed"/> — the file, or a folder with
    /// everything in it — and reports whether it did. A name already taken, one Windows will
    /// not keep, or a refused move leaves it alone and logs why; open tracks and the recent
    /// list follow the new name.
    /// </summary>
    public bool Rename(LibraryNode node, string typed)
    {
        string name = typed.Trim();
        // A blank or unchanged name is a no-op and returns false, without logging.
        if (name.Length == 0 || name == node.Name) return false;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { log($"! renaming {node.Name}: a name cannot contain {Unusable}"); return false; }
        if (FamilyFolderOf(node) is { } family) return RenameFamily(node, family, name);
        string target = Path.Combine(Path.GetDirectoryName(node.Path)!,
            node.IsFolder ? name : name + Path.GetExtension(node.Path));
        try
        {
            // The row's own path does not count as taken.
            if (!Paths.Same(target, node.Path) && (File.Exists(target) || Directory.Exists(target)))
            { log($"! renaming {node.Name}: {name} is taken."); return false; }
            if (node.IsFolder) Directory.Move(node.Path, target);
            else File.Move(node.Path, target);
            Followed(node.Path, target);
            // Must run after the move, because it tells a folder from a file by looking at the new
            // path.
            Recorded(node.Path, target);
            log($"renamed {node.Name} to {name}.");
            refresh();
            return true;
        }
        catch (Exception ex) { log($"! renaming {node.Name}: {ex.Message}"); return false; }
    }

    /// <summary>Renames a whole family — its folder and its spine file — putting the folder back when the spine cannot follow.</summary>
    private bool RenameFamily(LibraryNode spine, string family, string name)
    {
        string target = Path.Combine(Path.GetDirectoryName(family)!, name);
        // The name is refused if another folder, a file, or a .gpx file of that name is already in
        // the parent folder.
        if ((!Paths.Same(target, family) && Directory.Exists(target)) || File.Exists(target) || File.Exists(target + ".gpx"))
        { log($"! renaming the family {spine.Name}: {name} is taken."); return false; }
        // Rollback is attempted only once the folder has actually moved.
        bool moved = false;
        try
        {
            Directory.Move(family, target);
            moved = true;
            Followed(family, target);
            string movedSpine = Path.Combine(target, Path.GetFileName(spine.Path));
            string renamed = Path.Combine(target, name + Path.GetExtension(spine.Path));
            // The spine is renamed inside the already-moved folder, so its path is built from the
            // target.
            File.Move(movedSpine, renamed);
            Followed(movedSpine, renamed);
            history()?.RecordRename(spine.Path, renamed);
            Recorded(family, target);
            log($"renamed the family {spine.Name} to {name}.");
            refresh();
            return true;
        }
        catch (Exception ex)
        {
            // The folder is moved back only when the target is still there and the old name is
            // free, and open documents are pointed back with it.
            if (moved && Directory.Exists(target) && !Directory.Exists(family))
            { Directory.Move(target, family); Followed(target, family); }
            log($"! renaming the family {spine.Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Records a move in the history: the file's, or that of every track inside a folder that moved, so their timelines follow them.</summary>
    private void Recorded(string was, string now)
    {
        // A path that is not a folder after the move is recorded as a single file.
        if (!Directory.Exists(now)) { history()?.RecordRename(was, now); return; }
        foreach (string file in Directory.EnumerateFiles(now, "*.gpx", SearchOption.AllDirectories))
            history()?.RecordRename(Path.Combine(was, Path.GetRelativePath(now, file)), file);
    }

    /// <summary>
    /// Points a renamed file's open copies — its documents and their tracks' names — at the new
    /// path and name, or at where the file now stands when it sits inside a renamed folder.
    /// </summary>
    private void Followed(string was, string now)
    {
        // Paths are compared in full and case-insensitively. Requiring the separator keeps C:\L\A
        // from matching C:\L\AB. Example: source C:\L\A and held C:\L\A\t.gpx follow to the target
        // plus \t.gpx.
        string source = Path.GetFullPath(was), target = Path.GetFullPath(now);
        // One document can back several open tracks, so each document is handled once.
        foreach (OpenDocument open in shell.Open.Select(o => o.File).Distinct())
        {
            string held = Path.GetFullPath(open.Path);
            string? follows = held.Equals(source, StringComparison.OrdinalIgnoreCase) ? target
                : held.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? target + held[source.Length..] : null;
            if (follows == null) continue;
            open.Path = follows;
            foreach (OpenTrack track in shell.Open.Where(o => o.File == open))
                track.Name = Path.GetFileNameWithoutExtension(follows);
        }
    }

    /// <summary>Makes a folder inside the picked location, and reports it for the panel to select and rename.</summary>
    public string? NewFolder(IReadOnlyList<LibraryNode> picked)
    {
        string? folder = Into(picked);
        if (folder == null) { log("new folder: no library is open."); return null; }
        // Picks a folder name nothing in the target folder uses yet.
        string name = TrackFile.Free(folder, Strings["Library.NewFolderName"]);
        string made = Path.Combine(folder, name);
        try
        {
            Directory.CreateDirectory(made);
            log($"made {Path.GetFileName(made)} in {Path.GetFileName(folder)}.");
            refresh();
            return made;
        }
        catch (Exception ex) { log($"! making a folder in {Path.GetFileName(folder)}: {ex.Message}"); return null; }
    }

    /// <summary>The name of a picked file open in the workspace, however it is opened, or null when none is.</summary>
    public string? OpenAmong(IReadOnlyList<LibraryNode> picked)
    {
        foreach (LibraryNode node in picked)
            foreach (OpenTrack open in shell.Open)
            {
                // A family counts as open if any of its files is open. A folder counts if any open
                // track lies beneath it. A file counts only if it is that exact path.
                bool opened = FamilyFolderOf(node) is { } family
                    ? shell.Store!.FamilyOf(node.Path).Any(f => Paths.Same(f.Path, open.Path))
                    : node.IsFolder
                        ? Path.GetFullPath(open.Path).StartsWith(
                            Path.GetFullPath(node.Path) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        : Paths.Same(open.Path, node.Path);
                if (opened) return node.Name;
            }
        return null;
    }

    /// <summary>The picked row, or null with a note when nothing is selected.</summary>
    private LibraryNode? First(IReadOnlyList<LibraryNode> picked, string verb)
    {
        if (picked.Count > 0) return picked[0];
        log(verb + ": nothing is selected in the library.");
        return null;
    }
}
