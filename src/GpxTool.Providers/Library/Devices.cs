using System.Xml.Linq;
using GpxTool.Shell;

namespace GpxTool.Providers.Library;

/// <summary>What a copy does with a file already where it is going.</summary>
public enum Clash { Skip, KeepBoth, Replace }

/// <summary>
/// What the device says of itself: the folders under its data that hold what it only takes
/// in - nothing to bring back, so left out of its tree and of an import - and the file
/// formats it reads or writes, which a copy takes without asking.
/// </summary>
public sealed record DeviceProfile(IReadOnlyList<string> LeaveOut, IReadOnlyList<string> OwnFormats);

/// <summary>
/// A GPS plugged in as a drive: its data folder, which its tree shows, and the folder under
/// it where the library's tracks are sent and which the device reads them from.
/// </summary>
public sealed record PluggedDevice(string Drive, string Name, string DataRoot, string SendRoot, DeviceProfile Profile);

/// <summary>
/// The GPS devices among the drives: a Garmin-style mass-storage drive holds a <c>Garmin</c>
/// folder with its <c>GarminDevice.xml</c>, or at least its <c>GPX</c> folder. The drives are
/// handed in, so a test hands a folder.
/// </summary>
public static class Devices
{
    /// <summary>The machine's mounted drives that can hold files - not the virtual ones, nor those not ready.</summary>
    public static IEnumerable<string> LocalDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady)
            .Select(d => d.RootDirectory.FullName);

    public static IReadOnlyList<PluggedDevice> On(IEnumerable<string> drives) =>
        [.. drives.Select(Recognise).OfType<PluggedDevice>()];

    private static PluggedDevice? Recognise(string drive)
    {
        var data = Path.Combine(drive, "Garmin");
        var described = Path.Combine(data, "GarminDevice.xml");
        var gpx = Path.Combine(data, "GPX");
        if (!File.Exists(described) && !Directory.Exists(gpx)) return null;

        // For a drive root such as "E:\" the file name is empty, so the drive itself names the
        // device; a folder "/tmp/dev/" gives "dev".
        var named = Path.GetFileName(Path.TrimEndingDirectorySeparator(drive));
        var name = named.Length > 0 ? named : drive;
        if (!File.Exists(described)) return new(drive, name, data, gpx, new([], []));

        // The device describes each kind of file it keeps: where, which extension, and which
        // way it travels - in to the unit, out of it, or both.
        var root = Read(described).Root ?? new XElement("Device");
        var files = root.Descendants().Where(e => e.Name.LocalName == "File")
            .Select(f => (
                Where: Child(f, "Location", "Path"),
                Extension: Child(f, "Location", "FileExtension")?.ToLowerInvariant(),
                Way: Child(f, "TransferDirection")))
            .Where(f => f.Where is not null && f.Extension is not null)
            .ToList();
        // When the device takes in no GPX folder, FirstOrDefault yields a tuple whose Where is
        // null, and tracks go to the GPX folder.
        var sendTo = files.FirstOrDefault(f => f.Extension == "gpx" && f.Way is "InputToUnit" or "InputOutput").Where;
        var send = sendTo is null ? gpx : Path.GetFullPath(Path.Combine(drive, sendTo));
        // These are the folders the unit only takes in, relative to its data folder. A folder
        // outside the data folder ("..") or on another drive is never left out, and neither is the
        // folder tracks are sent to. The comparison ignores case, so two spellings count once.
        var leaveOut = files.Where(f => f.Way == "InputToUnit")
            .Select(f => Path.GetRelativePath(data, Path.GetFullPath(Path.Combine(drive, f.Where!))))
            .Where(l => !l.StartsWith("..") && !Path.IsPathRooted(l)
                && !Paths.Same(Path.Combine(data, l), send))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var model = Child(root, "Model", "Description");
        return new(drive, string.IsNullOrEmpty(model) ? name : model, data, send,
            new(leaveOut, [.. files.Select(f => f.Extension!).Distinct()]));
    }

    /// <summary>The device's description; one that cannot be read describes nothing, and the drive still shows.</summary>
    private static XDocument Read(string described)
    {
        try { return XDocument.Load(described); }
        catch (System.Xml.XmlException) { return new XDocument(); }
    }

    /// <summary>
    /// Follows the first child of each name in turn, matching by local name whatever the namespace,
    /// and returns null if a step is missing.
    /// </summary>
    private static string? Child(XElement element, params string[] path)
    {
        foreach (var step in path)
            if (element.Elements().FirstOrDefault(e => e.Name.LocalName == step) is { } next) element = next;
            else return null;
        return element.Value.Trim();
    }
}
