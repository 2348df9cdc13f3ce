using System.IO;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Brings files back from a device, by hand - dragging them into the library's tree, or
/// "Import" from the right-click or the main menu.
/// </summary>
public sealed class DeviceImport(
    ShellViewModel shell,
    Action<string> log,
    AskChannel ask,
    Action refresh)
{
    private readonly ShellViewModel shell = shell;
    private readonly Action<string> log = log;
    private readonly AskChannel ask = ask;
    private IStrings Strings => shell.Strings;
    private readonly Action refresh = refresh;

    /// <summary>
    /// Why bringing these back is refused, or <c>null</c> when it is allowed.
    /// </summary>
    public string? Refusal(IReadOnlyList<LibraryNode> picked)
    {
        if (shell.Store is null) return Strings["Refusal.NoLibraryOpen"];

        // One node off the device, or one without a path, refuses the whole pick. This is what
        // makes the ! on Device and Path below hold.
        if (picked.Count == 0 || picked.Any(n => n.Device is null || n.Path is null))
            return Strings["Refusal.NothingPickedOnDevice"];

        // The device's data root itself can't be brought back; only what lies under it can.
        return picked.Any(n => Paths.Same(n.Path!, n.Device!.DataRoot)) ? Strings["Refusal.PickInsideTheDevice"] : null;
    }

    /// <summary>
    /// Back to where it was sent from in the library when it lies under the device's send folder, otherwise into the inbox -
    /// used by the tree view buttons and the main menu, which have no landing spot to point at.
    /// </summary>
    public void Import(IReadOnlyList<LibraryNode> picked)
    {
        if (Refusal(picked) is { } refusal)
        {
            log($"import: {refusal}");
            return;
        }

        // Refusal has already checked that Store is not null.
        var root = shell.Store!.Root;
        var inbox = shell.Settings.InboxFolder(root);

        Copy(picked, n => Target(n, root, inbox));
    }

    /// <summary>
    /// Into the folder <paramref name="onto"/> is or sits in - keeping the names - when it's dragged onto something in
    /// the library's tree, or into the library's root when dropped on nothing.
    /// </summary>
    public void Into(IReadOnlyList<LibraryNode> picked, LibraryNode? onto)
    {
        if (Refusal(picked) is { } refusal)
        {
            log($"import: {refusal}");
            return;
        }
        // Dropped on a file, the import lands beside that file rather than inside it.
        var folder = onto is null ? shell.Store!.Root : onto.IsFolder ? onto.Path! : Path.GetDirectoryName(onto.Path)!;
        // Only the picked item's name is kept. A picked folder arrives as a folder of that name,
        // and Pairs then adds each file's path below it.
        Copy(picked, n => Path.Combine(folder, Path.GetFileName(n.Path)));
    }

    /// <summary>The library's root for the send folder itself, the same place in the library for what is under it, and the inbox for anything else.</summary>
    private static string Target(LibraryNode node, string root, string inbox)
    {
        var sendRoot = node.Device!.SendRoot;
        // The send folder itself maps onto the root as a whole.
        if (Paths.Same(node.Path!, sendRoot)) return root;
        // A path keeps its place under the send folder, e.g. SendRoot\Hikes\a.gpx lands at
        // root\Hikes\a.gpx.
        if (Paths.Under(node.Path!, sendRoot)) return Path.Combine(root, Path.GetRelativePath(sendRoot, node.Path!));
        return Path.Combine(inbox, Path.GetFileName(node.Path));
    }

    /// <param name="destination">Where one picked item goes.</param>
    private void Copy(IReadOnlyList<LibraryNode> picked, Func<LibraryNode, string> destination)
    {
        // The device, its leave-out list and its formats all come from the first picked node.
        var device = picked[0].Device!;
        // Leave-out entries are relative to the data root. They are made full so that Paths.Under
        // compares them against the full paths the enumeration yields.
        var leaveOut = device.Profile.LeaveOut.Select(l => Path.GetFullPath(Path.Combine(device.DataRoot, l))).ToList();
        // Import never offers Replace, so library files are never overwritten.
        DeviceCopy.Ask(shell.Strings, ask, log, "import",
            [.. picked.SelectMany(n => DeviceCopy.Pairs(n.Path!, n.IsFolder, destination(n), leaveOut))],
            [.. device.Profile.OwnFormats], [Clash.Skip, Clash.KeepBoth], Write);
    }

    /// <summary>Copies what the asking settled on into the library, under a free name when both are to be kept.</summary>
    private void Write(IReadOnlyList<CopyPair> pairs, Clash? clash)
    {
        var copied = 0;
        foreach (var pair in pairs)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pair.To)!);
                // A free name is only looked for when the file exists at write time and both are
                // to be kept.
                var to = clash == Clash.KeepBoth && File.Exists(pair.To) ? LibraryFiles.FreeName(pair.To) : pair.To;
                // Without overwrite, a file already at the destination makes the copy throw. That
                // file is logged and skipped, and the rest still go.
                File.Copy(pair.From, to);
                copied++;
            }
            catch (Exception e)
            {
                log($"! importing {Path.GetFileName(pair.From)}: {e.Message}");
            }
        }

        log($"imported {copied} {(copied == 1 ? "file" : "files")} into the library.");
        shell.Status = Strings.Format("StatusBar.Imported", copied);
        // The library is refreshed only when at least one file arrived.
        if (copied > 0) refresh();
    }
}
