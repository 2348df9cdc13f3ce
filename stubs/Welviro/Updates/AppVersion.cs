// Stands in for Welviro.Updates' version reading, part of the maker's own library, which is not to
// be had here. A named build carries its facts as assembly metadata, which a build from source
// lacks:
//   <AssemblyMetadata Include="Version" Value="2026.4-beta.3" />
//   <AssemblyMetadata Include="Flavour" Value="portable" />
//   <AssemblyMetadata Include="Built" Value="2026-03-10" />
// A version is "year.release[.fix]", with "-channel.n" after it for anything not on main.
using System.Globalization;
using System.Reflection;

namespace Welviro.Updates;

/// <summary>What a build says of itself, and how two versions compare.</summary>
public static class AppVersion
{
    /// <summary>The build's version; <c>null</c> for one built from source.</summary>
    public static string? Of(Assembly assembly) => Metadata(assembly, "Version");

    /// <summary>The channel a version's tag names: <c>main</c> for a plain version, <c>dev</c> for none.</summary>
    public static string ChannelOf(string? version) => version switch
    {
        null => "dev",
        _ when version.IndexOf('-') is var dash and >= 0 => version[(dash + 1)..].Split('.')[0],
        _ => "main",
    };

    /// <summary>The day the build was made; <c>null</c> where it was not dated.</summary>
    public static DateOnly? BuiltOn(Assembly assembly) =>
        DateOnly.TryParseExact(Metadata(assembly, "Built"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

    /// <summary>
    /// Orders versions, for the feed's builds: the numbers first, part by part; at equal numbers a
    /// release comes after its pre-releases, which are ordered by their own parts.
    /// </summary>
    internal static int Compare(string a, string b)
    {
        var (coreA, preA) = Split(a);
        var (coreB, preB) = Split(b);
        var order = Parts(coreA, coreB);
        if (order != 0) return order;
        if (preA is null || preB is null) return (preA is null ? 1 : 0) - (preB is null ? 1 : 0);
        return Parts(preA, preB);
    }

    internal static string? Metadata(Assembly assembly, string key) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == key)?.Value;

    private static (string Core, string? Pre) Split(string version) =>
        version.IndexOf('-') is var dash and >= 0 ? (version[..dash], version[(dash + 1)..]) : (version, null);

    /// <summary>Dot-separated parts, numerically where both are numbers; a missing part counts as less.</summary>
    private static int Parts(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            if (i >= x.Length || i >= y.Length) return x.Length - y.Length;
            var order = long.TryParse(x[i], out var m) && long.TryParse(y[i], out var n)
                ? m.CompareTo(n)
                : string.CompareOrdinal(x[i], y[i]);
            if (order != 0) return order;
        }
        return 0;
    }
}
