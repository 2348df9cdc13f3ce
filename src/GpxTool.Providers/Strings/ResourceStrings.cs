using System.Globalization;
using System.Reflection;

namespace GpxTool.Providers.Strings;

/// <summary>
/// The tables shipped inside the program, one plain <c>key = value</c> file per language
/// (<c>en.txt</c>...). English lies under every other: a key a translation has not caught up
/// with still reads as words, and one no table has reads as the key.
/// </summary>
public sealed class ResourceStrings : IStrings
{
    private const string Prefix = "GpxTool.Providers.Strings.";
    private const string Suffix = ".txt";
    private const string Underneath = "en";
    private static readonly Assembly Home = typeof(ResourceStrings).Assembly;
    private readonly Dictionary<string, string> _words;

    /// <summary>The languages a table ships for, by culture name - what Settings offers to choose.</summary>
    public static IReadOnlyList<string> Languages { get; } = Home.GetManifestResourceNames()
        .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(Suffix, StringComparison.Ordinal))
        .Select(n => n[Prefix.Length..^Suffix.Length])
        .Order(StringComparer.Ordinal)
        .ToArray();

    /// <param name="culture">The language chosen in the settings, or null for the system's.</param>
    public ResourceStrings(CultureInfo? culture)
    {
        Culture = culture ?? CultureInfo.CurrentUICulture;
        _words = Read(Underneath);
        // From the language to its region: "fr" first, then "fr-CA" over it.
        var chain = new List<string>();
        for (var c = Culture; c.Name.Length > 0; c = c.Parent) chain.Insert(0, c.Name);
        foreach (var name in chain.Where(n => n != Underneath))
            foreach (var (key, value) in Read(name)) _words[key] = value;
    }

    public CultureInfo Culture { get; }

    public string this[string key] => _words.TryGetValue(key, out var words) ? words : key;

    public string Format(string key, params object?[] args) => string.Format(Culture, this[key], args);

    /// <summary>One language's table; a language that ships none reads as empty.</summary>
    private static Dictionary<string, string> Read(string language)
    {
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = Home.GetManifestResourceStream(Prefix + language + Suffix);
        if (stream is null) return words;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            int equals = line.IndexOf('=');
            if (line.TrimStart().StartsWith('#') || equals < 0) continue;
            // A line break is written \n, so that each entry stays on one line of the file.
            words[line[..equals].Trim()] = line[(equals + 1)..].Trim().Replace("\\n", "\n");
        }
        return words;
    }
}
