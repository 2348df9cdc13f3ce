// Stands in for Welviro.Ini, the maker's own INI library, which is not to be had here: only what
// the settings, the window's state and the keyboard map read and write. Written from its callers.
using System.Collections.Concurrent;
using System.Globalization;

namespace Welviro.Ini;

/// <summary>One <c>key = value</c> of a file, with the line it came from so a refusal can point at it.</summary>
public sealed record IniEntry(string Section, string Key, string Value, int Line);

/// <summary>
/// An INI file: <c>[section]</c> headers, <c>key = value</c> lines, blank lines and <c>;</c> or
/// <c>#</c> comments. A key may repeat, which makes a list. Sections and keys are read without
/// regard to case, because the file is typed by hand.
/// </summary>
public sealed class IniFile
{
    /// <summary>What this process last wrote to each file, so a watcher can tell its own write from an outside one.</summary>
    internal static readonly ConcurrentDictionary<string, string> Written = new(StringComparer.Ordinal);

    private readonly List<IniEntry> _entries = [];

    /// <summary>The file a refusal names; empty for one being built to write.</summary>
    public string Source { get; }

    public IniFile(string source = "") => Source = source;

    /// <summary>
    /// Reads <paramref name="path"/>; a file that is not there reads as empty, so a first run
    /// stands on the defaults. A line that is neither a header, a key nor a comment is refused
    /// with its number.
    /// </summary>
    public static IniFile Read(string path)
    {
        var file = new IniFile(path);
        if (!File.Exists(path)) return file;
        var section = "";
        var number = 0;
        foreach (var raw in File.ReadAllLines(path))
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1].Trim();
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals <= 0)
                throw new InvalidOperationException($"{path}, line {number}: \"{line}\" is neither a [section] nor a key = value.");
            file._entries.Add(new IniEntry(section, line[..equals].Trim(), line[(equals + 1)..].Trim(), number));
        }
        return file;
    }

    /// <summary>Every entry of <paramref name="key"/> in <paramref name="section"/>, in file order; every entry of the section when the key is null.</summary>
    public IEnumerable<IniEntry> Entries(string section, string? key = null) => _entries.Where(e =>
        e.Section.Equals(section, StringComparison.OrdinalIgnoreCase)
        && (key is null || e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The text of a key, the last one where it repeats; <c>null</c> when it is absent.</summary>
    public string? Get(string section, string key) => Entries(section, key).LastOrDefault()?.Value;

    /// <summary>Every value of a repeated key, in file order.</summary>
    public IReadOnlyList<string> All(string section, string key) => Entries(section, key).Select(e => e.Value).ToArray();

    /// <summary>A number, written the same whatever the machine's language (<c>0.5</c>); <c>null</c> when absent.</summary>
    public double? Number(string section, string key) =>
        Entries(section, key).LastOrDefault() is { } entry ? Number(entry, entry.Value) : null;

    /// <summary>A comma-separated list of numbers; <c>null</c> when absent.</summary>
    public IReadOnlyList<double>? Numbers(string section, string key) =>
        Entries(section, key).LastOrDefault() is { } entry
            ? entry.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(v => Number(entry, v)).ToArray()
            : null;

    /// <summary><c>true</c> or <c>false</c>; <c>null</c> when absent.</summary>
    public bool? Flag(string section, string key) =>
        Entries(section, key).LastOrDefault() is not { } entry ? null
            : bool.TryParse(entry.Value, out var flag) ? flag
            : throw Refusal(entry, "true or false");

    /// <summary>One of an enum's names; <c>null</c> when absent.</summary>
    public T? Choice<T>(string section, string key) where T : struct, Enum
    {
        if (Entries(section, key).LastOrDefault() is not { } entry) return null;
        return Enum.TryParse<T>(entry.Value, true, out var value) && Enum.IsDefined(value)
            ? value
            : throw Refusal(entry, "one of " + string.Join(", ", Enum.GetNames<T>()));
    }

    /// <summary>The refusal of an entry's value, naming the file, the line and what was expected.</summary>
    public InvalidOperationException Refusal(IniEntry entry, string expected) =>
        new($"{Source}, line {entry.Line}: {entry.Key} = {entry.Value} is not {expected}.");

    /// <summary>Adds a key at the end of its section; a value added twice makes a list. Numbers are written the invariant way, flags in lower case, and nothing is written for <c>null</c>.</summary>
    public IniFile Add(string section, string key, object? value)
    {
        var text = value switch
        {
            null => null,
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        if (text is not null) _entries.Add(new IniEntry(section, key, text, 0));
        return this;
    }

    /// <summary>Writes the entries grouped by section, in the order the sections first came; the folder is made if it is not there yet.</summary>
    public void Write(string path)
    {
        var lines = new List<string>();
        foreach (var section in _entries.Select(e => e.Section).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[{section}]");
            lines.AddRange(Entries(section).Select(e => $"{e.Key} = {e.Value}"));
        }
        var text = string.Join(Environment.NewLine, lines) + Environment.NewLine;
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        Written[full] = text;
        File.WriteAllText(full, text);
    }

    // No thousands: "0,5" typed the French way must be refused, not read as five.
    private double Number(IniEntry entry, string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw Refusal(entry, "a number");
}
