/*
 * Checks the string table against the program's source, and checks lookup, number formatting and
 * the explaining of exceptions. The first test collects every key the code asks for and reports
 * two kinds of problem: keys the English table lacks, and Format calls whose argument count
 * differs from their template's placeholders. A missing key reads back as itself, which is how its
 * absence is detected.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using GpxTool.Providers.Routing;
using GpxTool.Providers.Strings;

namespace GpxTool.Tests.Strings;

public class StringsTests
{
    private static readonly ResourceStrings English = new(CultureInfo.GetCultureInfo("en"));

    /// <summary>
    /// Reads the keys off the program's own source the way they are asked for: Text's constants,
    /// key literals, XAML's <c>Strings[Key]</c> bindings, and every <c>Format(key, ...)</c> call
    /// with the number of arguments it hands the placeholders.
    /// </summary>
    [Fact]
    public void TheTableHoldsEveryKeyTheCodeAsksForWithAPlaceForEachArgument()
    {
        var src = Source();
        // Maps each constant's name to its key, so Text.Name references can be turned into keys.
        var constants = Regex.Matches(File.ReadAllText(Path.Combine(src, "GpxTool.Shell", "Text.cs")),
                "const string (\\w+) = \"([^\"]+)\"")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // The families a key belongs to; Reason is what an exception carries for Explaining.
        var families = constants.Values.Select(k => k.Split('.')[0]).Append("Reason").ToHashSet();
        var asked = new HashSet<string>(constants.Values);
        var problems = new List<string>();

        // Keys named in code: quoted literals that start with a capital and contain at least one
        // dot, plus Text.Name references to known constants.
        IEnumerable<string> Keys(string code) =>
            Regex.Matches(code, "\"([A-Z]\\w*(?:\\.\\w+)+)\"").Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(code, "\\bText\\.(\\w+)").Select(m => m.Groups[1].Value)
                    .Where(constants.ContainsKey).Select(name => constants[name]));

        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".axaml"))
                     .Where(f => !Regex.IsMatch(f, @"[\\/](obj|bin)[\\/]")))
        {
            string code = File.ReadAllText(file);
            // A literal counts only when its first segment is a known family, so other dotted
            // strings are not taken for keys.
            asked.UnionWith(Keys(code).Where(k => families.Contains(k.Split('.')[0])));
            asked.UnionWith(Regex.Matches(code, "Strings\\[([A-Z]\\w*(?:\\.\\w+)+)\\]").Select(m => m.Groups[1].Value));
            foreach (Match call in Regex.Matches(code, "\\bFormat\\("))
            {
                // The keys in the first argument are checked against the rest:
                // Format("Profile.Kilometres", 1.5) needs a template with exactly one placeholder.
                var arguments = Arguments(code, call.Index + call.Length);
                foreach (var key in Keys(arguments[0]))
                {
                    asked.Add(key);
                    int places = Places(English[key]);
                    if (places != arguments.Count - 1)
                        problems.Add($"{key}: {places} places, {arguments.Count - 1} arguments in {Path.GetFileName(file)}");
                }
            }
        }

        // A lookup that returns the key itself means the table has no entry for it.
        problems.AddRange(asked.Where(key => English[key] == key).Select(key => key + ": not in the table"));
        Assert.Empty(problems);
    }

    [Fact]
    public void AMissingKeyShowsItselfAndALanguageWithoutATableReadsEnglishInItsOwnNumbers()
    {
        Assert.Equal("No.Such.Key", English["No.Such.Key"]);

        var german = new ResourceStrings(CultureInfo.GetCultureInfo("de-DE"));
        Assert.Equal(English["Command.Cut"], german["Command.Cut"]);
        // The same template formats with each culture's own decimal separator.
        Assert.Equal("1.5 km", English.Format("Profile.Kilometres", 1.5));
        Assert.Equal("1,5 km", german.Format("Profile.Kilometres", 1.5));
    }

    [Fact]
    public void ARefusalIsExplainedByItsReasonAndAnythingElseByWhatItKnows()
    {
        // A RoutingException is explained by the text of its reason key, an HTTP failure by its
        // status code, a cancellation as a timeout, and anything else by its own message.
        Assert.Equal("routing is off in Settings", Explaining.Explain(English, new RoutingException("Reason.RoutingOff")));
        Assert.Equal(English.Format("Reason.ServerSaid", 503),
            Explaining.Explain(English, new HttpRequestException("busy", null, HttpStatusCode.ServiceUnavailable)));
        Assert.Equal(English["Reason.TimedOut"], Explaining.Explain(English, new TaskCanceledException()));
        Assert.Equal("the disk is full", Explaining.Explain(English, new IOException("the disk is full")));
    }

    /// <summary>How many arguments a template takes: one past its highest <c>{n}</c>.</summary>
    private static int Places(string template) =>
        Regex.Matches(template, "\\{(\\d+)[^}]*\\}").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();

    /// <summary>The arguments of the call whose parenthesis opens just before <paramref name="at"/>.</summary>
    private static List<string> Arguments(string code, int at)
    {
        var arguments = new List<string>();
        // Cuts an argument at each top-level comma, e.g. after Format( in Format("A.B", f(x, y))
        // it returns "A.B" with its quotes and " f(x, y)".
        int depth = 0, start = at;
        char? quote = null;
        // The decrement sits inside the closing-bracket test, so inner closers lower the depth,
        // and the closer that takes it below zero ends the call.
        for (int i = at; i < code.Length; i++)
        {
            char c = code[i];
            // Inside quotes only the matching quote matters and a backslash skips the next
            // character, so commas and brackets in strings do not split arguments.
            if (quote is { } open) { if (c == '\\') i++; else if (c == open) quote = null; continue; }
            if (c is '"' or '\'') quote = c;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && --depth < 0) { arguments.Add(code[start..i]); break; }
            else if (c == ',' && depth == 0) { arguments.Add(code[start..i]); start = i + 1; }
        }
        return arguments;
    }

    private static string Source()
    {
        // Walks up from the test binaries until a folder holds src/GpxTool.Shell/Text.cs, so the
        // test finds the source from any build output below it.
        for (var at = new DirectoryInfo(AppContext.BaseDirectory); at is not null; at = at.Parent)
            if (File.Exists(Path.Combine(at.FullName, "src", "GpxTool.Shell", "Text.cs")))
                return Path.Combine(at.FullName, "src");
        throw new DirectoryNotFoundException("no src/ above " + AppContext.BaseDirectory);
    }
}
