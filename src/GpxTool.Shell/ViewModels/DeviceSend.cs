using System.IO;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Copies tracks from the open library onto a plugged device, keeping their place under the
/// library's root below the device's send folder.
/// </summary>
public sealed class DeviceSend
{
    private readonly ShellViewModel shell;
    private readonly Action<string> log;
    private readonly AskChannel ask;
    private readonly Action<Action> onUi;
    private IStrings Strings => shell.Strings;

    public DeviceSend(
        ShellViewModel shell,
        Action<string> log,
        AskChannel ask,
        Action<Action> onUi)
    {
        this.shell = shell;
        this.log = log;
        this.ask = ask;
        this.onUi = onUi;
        // Starts as completed, so the first send is not refused.
        Running = Task.CompletedTask;
    }

    /// <summary>
    /// The last send - a new one is refused until it has finished.
    /// </summary>
    public Task Running { get; private set; }

    /// <summary>
    /// Why sending <paramref name="picked"/> is refused, or <c>null</c> when it is allowed.
    /// </summary>
    public string? Refusal(IReadOnlyList<LibraryNode> picked)
    {
        if (shell.Store is null) return Strings["Refusal.NoLibraryOpen"];
        if (!Running.IsCompleted) return Strings["Refusal.StillSending"];
        // Only library nodes can be sent; one device node or one node without a path refuses the
        // whole pick.
        if (picked.Count == 0 || picked.Any(n => n.Device is not null || n.Path is null))
            return Strings["Refusal.NothingPickedHere"];
        var unsaved = Unsaved(picked);
        return unsaved == null ? null : Strings.Format("Refusal.SaveBeforeSending", unsaved);
    }

    /// <summary>
    /// The name of the first open track or waypoints file with unsaved changes, out of
    /// what is being sent.
    /// </summary>
    private string? Unsaved(IReadOnlyList<LibraryNode> picked)
    {
        var open = shell.Open.Select(o => (o.Name, o.Path, o.Unsaved))
            .Concat(shell.OpenWaypoints.Select(w => (w.Name, w.Path, w.Unsaved)));
        // An unsaved file blocks the send when it is a picked node itself, or lies under a folder
        // that a picked node sends whole. When none matches, FirstOrDefault yields a default tuple
        // whose Name is null, which Refusal reads as allowed.
        return open.Where(o => o.Unsaved && picked.Any(n =>
            Paths.Same(o.Path, n.Path) || (Folder(n) is { } folder && Paths.Under(o.Path, folder))))
            .FirstOrDefault().Name;
    }

    /// <summary>
    /// The folder to send whole for this node - the folder itself, or a track's folder when the node is
    /// that folder's spine file - or <c>null</c> when only the one file goes.
    /// </summary>
    private string? Folder(LibraryNode node)
    {
        // A file node sends its whole folder only when it is that folder's spine file. Any other
        // file goes alone. A folder node always sends itself.
        if (!node.IsFolder) return node.File is { } file && shell.Store?.SpineOf(file.Folder) is { } spine && Paths.Same(spine.Path, file.Path) ? Path.GetDirectoryName(file.Path) : null;
        return node.Path;
    }

    public void Send(IReadOnlyList<LibraryNode> picked, PluggedDevice device)
    {
        if (Refusal(picked) is { } refusal)
        {
            log($"send: {refusal}");
            return;
        }

        var library = shell.Store!;
        // Send offers Replace and Skip but never KeepBoth. With Skip the taken pairs have already
        // been dropped before Write sees the list.
        DeviceCopy.Ask(Strings, ask, log, "send",
            [.. picked.SelectMany(n => PairsFor(n, library.Root, device, Folder(n)))],
            [.. device.Profile.OwnFormats],
            [Clash.Replace, Clash.Skip],
            (pairs, clash) => Write(pairs, clash, device));
    }

    /// <summary>
    /// One selected node's pairs - the whole tree of <paramref name="folder"/> when there is one, or the one file.
    /// </summary>
    private static IEnumerable<CopyPair> PairsFor(LibraryNode node, string root, PluggedDevice device, string? folder)
    {
        // The place under the library root is kept below the send folder, e.g. root\Hikes\a.gpx
        // goes to SendRoot\Hikes\a.gpx. Nothing is left out.
        if (folder == null) return DeviceCopy.Pairs(node.Path!, false, Path.Combine(device.SendRoot, Path.GetRelativePath(root, node.Path!)), []);
        return DeviceCopy.Pairs(folder, true, Path.Combine(device.SendRoot, Path.GetRelativePath(root, folder)), []);
    }

    /// <summary>Copies what the asking settled on onto the device, stopping at the first failure.</summary>
    private void Write(IReadOnlyList<CopyPair> pairs, Clash? clash, PluggedDevice device)
    {
        // The log and the status are set on the calling thread, before the copying starts.
        log($"sending {pairs.Count} {(pairs.Count == 1 ? "file" : "files")} to {device.Name}...");
        shell.Status = Strings.Format("StatusBar.Sending", pairs.Count, device.Name);

        // The copying runs on the pool; only the log, the status line and the device's row go back to the UI thread.
        Running = Task.Run(() =>
        {
            var copied = 0;
            Exception? stopped = null;
            string? at = null;
            foreach (var pair in pairs)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pair.To)!);
                    // Overwriting happens only for Replace. Otherwise an existing destination
                    // throws and ends the send.
                    File.Copy(pair.From, pair.To, overwrite: clash == Clash.Replace);
                    copied++;
                }
                catch (Exception e)
                {
                    stopped = e;
                    at = Path.GetFileName(pair.From);
                    // The first failure stops the loop. Files copied before it stay on the device
                    // and are counted in copied.
                    break;
                }
            }

            LibraryNode? row = null;
            // The device's row is re-read off the UI thread. IO and access errors leave row null,
            // so the old row stays shown.
            try { row = DevicesViewModel.Row(device); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            onUi(() =>
            {
                log(stopped != null
                    ? $"! sending to {device.Name} stopped after {copied} of {pairs.Count} - {at}: {stopped.Message}"
                    : $"sent {copied} {(copied == 1 ? "file" : "files")} to {device.Name}.");
                shell.Status = stopped == null
                    ? Strings.Format("StatusBar.Sent", copied, device.Name)
                    : Strings.Format("StatusBar.SendStopped", device.Name, copied, pairs.Count, at + ": " + Explaining.Explain(Strings, stopped));
                // Replace does nothing when the drive's row has gone in the meantime.
                if (row != null) DevicesViewModel.Replace(shell, row);
            });
        });
    }
}
