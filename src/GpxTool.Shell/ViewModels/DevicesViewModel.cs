using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Keeps the devices section in step with what's plugged in.
/// </summary>
public sealed class DevicesViewModel
{
    private readonly ShellViewModel shell;
    private readonly Func<IEnumerable<string>> drives;
    private readonly Action<string> log;

    /// <summary>
    /// The drives the last look that changed anything found.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Drives in the order Devices.On listed them. The list is only ever swapped for a new one
    /// under the gate, never changed in place, so a copy taken under the gate can be read outside
    /// it.
    /// </summary>
    private List<string> _known = [];
    /// <remarks>Set while a look is running, so two can't run at once.</remarks>
    private int _looking;

    public DevicesViewModel(
        ShellViewModel shell,
        Func<IEnumerable<string>> drives,
        Action<string> log)
    {
        this.shell = shell;
        this.drives = drives;
        this.log = log;
    }

    /// <summary>
    /// Asks what's plugged in now and returns what brings the devices section up to it, to be run on the UI thread -
    /// or <c>null</c> when nothing changed or a look is already running.
    /// </summary>
    public Action? Look()
    {
        // A second caller gets null at once instead of waiting for the running look.
        if (Interlocked.Exchange(ref _looking, 1) == 1) return null;
        try
        {
            var drivesNow = Devices.On(drives());
            List<string> already;
            using (_gate.EnterScope()) already = _known;
            // The comparison is by order as well, so the same drives listed in another order count
            // as a change.
            if (drivesNow.Select(p => p.Drive).ToList().SequenceEqual(already)) return null;
            // Only drives not already shown are read.
            var arrived = new List<LibraryNode>();
            var read = new List<string>();
            var failed = new List<string>();
            // Drives already shown are kept without being re-read. A drive that fails to read is
            // left out of read, so the next look sees a difference and tries it again.
            foreach (var plugged in drivesNow)
                if (already.Contains(plugged.Drive)) read.Add(plugged.Drive);
                else try { arrived.Add(Row(plugged)); read.Add(plugged.Drive); }
                catch (Exception e) { failed.Add($"! {plugged.Name}: {e.Message}"); }
            // The known drives are updated here, before the UI thread applies the returned action.
            using (_gate.EnterScope()) _known = read;
            return () =>
            {
                failed.ForEach(log);
                Apply(read, arrived);
            };
        }
        finally { Volatile.Write(ref _looking, 0); }
    }

    /// <summary>
    /// Puts a rebuilt row in where the old one for the same drive was, keeping which of its folders were expanded.
    /// </summary>
    public static void Replace(ShellViewModel shell, LibraryNode row)
    {
        // Rows are matched by exact drive string.
        var at = shell.Devices.ToList().FindIndex(r => r.Device!.Drive == row.Device!.Drive);
        if (at < 0) return;
        // Expansion is carried over by path, ignoring case. Folders whose paths no longer appear
        // come back collapsed.
        var expanded = Flatten(new[] { shell.Devices[at] }).Where(n => n.IsExpanded).Select(n => n.Path!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var n in Flatten(new[] { row })) n.IsExpanded = expanded.Contains(n.Path!);
        shell.Devices[at] = row;
    }

    /// <summary>
    /// The tree row for a device, read from its data folder.
    /// </summary>
    public static LibraryNode Row(PluggedDevice device)
    {
        using var library = new LibraryStore(device.DataRoot, false, device.Profile.LeaveOut);
        var row = new LibraryNode(device.Name, device.DataRoot, null) { Device = device };
        foreach (var node in LibraryViewModel.Nodes(library, device)) row.Children.Add(node);
        return row;
    }

    /// <summary>Removes the rows of unplugged drives and inserts the arrived ones in the order the drives are listed.</summary>
    private void Apply(List<string> drivesNow, IReadOnlyList<LibraryNode> arrived)
    {
        // The collection is copied first, because rows are removed from it while it is walked.
        foreach (var row in shell.Devices.ToList().Where(r => !drivesNow.Contains(r.Device!.Drive)))
        {
            shell.Devices.Remove(row);
            log($"device: {row.Name} unplugged");
        }
        foreach (var row in arrived)
        {
            // The insert index is the number of present rows whose drive is listed earlier. For
            // example, with drives [D, E, F] and rows [D, F], E goes in at 1.
            var at = shell.Devices.ToList().Count(r => drivesNow.IndexOf(r.Device!.Drive) < drivesNow.IndexOf(row.Device!.Drive));
            shell.Devices.Insert(at, row);
            log($"device: {row.Name}");
        }
    }

    /// <summary>Every node under the trees, the roots themselves included.</summary>
    internal static IEnumerable<LibraryNode> Flatten(IEnumerable<LibraryNode> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));
}
