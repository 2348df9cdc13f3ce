/*
 * Turns picked items into source-and-destination file pairs, then asks the user up to two
 * questions before handing the final list and the chosen clash handling to a caller-supplied
 * writer. The first question covers unexpected file kinds and the second covers destinations that
 * already exist. Pairs builds the list. Ask removes duplicate targets, picks out folder files
 * whose extension is neither gpx nor one of the device's formats, and passes the result to its
 * local AskAboutTaken, which looks for existing destinations. Each answer is a callback, so write
 * runs either from the chosen answer or directly when no question is needed.
 */
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;

namespace GpxTool.Shell.ViewModels;

public static class DeviceCopy
{
    /// <summary>
    /// Asks what to do about files that aren't GPX or one of the device's own formats, then about
    /// files already at their destination, and hands the outcome to <paramref name="write"/>.
    /// </summary>
    public static void Ask(IStrings strings, AskChannel ask, Action<string> log, string verb,
        IReadOnlyList<CopyPair> picked, IReadOnlyCollection<string> ownFormats,
        Clash[] offered, Action<IReadOnlyList<CopyPair>, Clash?> write)
    {
        // The first pair for each full destination path wins, compared case-insensitively, so two
        // sources landing on one file are copied once.
        var pairs = picked.DistinctBy(p => Path.GetFullPath(p.To), StringComparer.OrdinalIgnoreCase).ToList();
        if (pairs.Count == 0)
        {
            log($"{verb}: nothing to copy.");
            return;
        }

        // Only files found by walking a folder are questioned; a file picked on its own is copied
        // whatever its kind.
        var other = pairs.Where(p => p.InFolder && !Expected(p.From, ownFormats)).ToList();
        if (other.Count == 0)
        {
            AskAboutTaken(pairs);
            return;
        }

        // The size is read from disk for the questioned files only. "GPX only" drops them with
        // Except and keeps the rest in order.
        ask(strings.Format("Question.NotGpx", other.Count, Kinds(other), Size(other.Sum(p => new FileInfo(p.From).Length))),
            [
                (strings["Answer.CopyAll"], () => AskAboutTaken(pairs)),
                (strings["Answer.GpxOnly"], () => { var going = new List<CopyPair>(); going.AddRange(pairs.Except(other)); AskAboutTaken(going); }),
                (strings["Answer.Cancel"], () => log($"{verb}: cancelled.")),
            ]);
        return;

        void AskAboutTaken(IReadOnlyList<CopyPair> going)
        {
            // Existence is checked now, when the question is asked, not when the copy later runs.
            var taken = going.Where(p => File.Exists(p.To)).ToList();
            if (taken.Count == 0)
            {
                write(going, null);
                return;
            }
            var question = taken.Count == 1 ? strings.Format("Question.AlreadyThere", Path.GetFileNameWithoutExtension(taken[0].To)) : strings.Format("Question.AlreadyThereMany", taken.Count);
            var choose = new List<(string, Action)>();
            // One answer per offered clash, in the order given; any value other than Skip or
            // KeepBoth becomes Replace. Skip drops the taken pairs and passes no clash.
            choose.AddRange(offered.Select<Clash, (string, Action)>(clash => clash switch
            {
                Clash.Skip => (strings["Answer.SkipThem"], () => { var keep = new List<CopyPair>(); keep.AddRange(going.Except(taken)); write(keep, null); }),
                Clash.KeepBoth => (strings["Answer.KeepBoth"], () => write(going, Clash.KeepBoth)),
                _ => (strings["Answer.ReplaceThem"], () => write(going, Clash.Replace)),
            }));
            choose.Add((strings["Answer.Cancel"], () => log($"{verb}: cancelled.")));
            ask(question, choose.ToArray());
        }
    }

    /// <summary>
    /// What copying <paramref name="path"/> to <paramref name="to"/> means file by file - the one file, or every file
    /// under the folder except hidden ones and those under <paramref name="leaveOut"/>.
    /// </summary>
    public static IEnumerable<CopyPair> Pairs(string path, bool folder, string to, IEnumerable<string> leaveOut)
    {
        // A lone file is never marked InFolder, so Ask won't question its kind.
        if (!folder) return [new CopyPair(path, to, false)];

        var skip = leaveOut.ToList();
        // A file is hidden when any segment of its path relative to the folder starts with '.', so
        // "a/.cache/x.gpx" is left out, as is anything under a leaveOut path.
        return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(path, f).Split('\\', '/').Any(s => s.StartsWith('.'))
                && !skip.Any(l => Paths.Under(f, l)))
            .Select(f => new CopyPair(f, Path.Combine(to, Path.GetRelativePath(path, f)), true));
    }

    private static bool Expected(string file, IReadOnlyCollection<string> ownFormats)
    {
        var extension = Path.GetExtension(file).TrimStart('.');
        return extension.Equals("gpx", StringComparison.OrdinalIgnoreCase)
            || ownFormats.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>How many files of each extension, the most common first.</summary>
    private static string Kinds(IEnumerable<CopyPair> pairs) =>
        string.Join(", ", pairs
            .GroupBy(p => Path.GetExtension(p.From).ToLowerInvariant() is { Length: > 0 } extension ? extension : "(none)")
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Count()} {g.Key}"));

    /// <summary>
    /// Binary units: 1536 bytes gives "1 KB" by integer division, while 1572864 gives "1.5 MB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1073741824L => $"{bytes / 1073741824.0:0.0} GB",
        >= 1048576L => $"{bytes / 1048576.0:0.0} MB",
        >= 1024L => $"{bytes / 1024L} KB",
        _ => $"{bytes} bytes",
    };
}
