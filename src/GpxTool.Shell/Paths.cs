namespace GpxTool.Shell;

/// <summary>
/// What a path means, not how it is spelt.
///
/// Equality on the raw string failed twice over. A drive root names one directory as
/// <c>D:</c>, <c>D:\</c>, <c>D:\\</c> and <c>d:\</c>; a user who drops the library into
/// <c>D:\GPX\</c> would then see the watcher arm and the browse session never starting,
/// silently. The other cut the other way: the session root kept its trailing slash while a
/// file's directory never had one, so nothing lived under it.
/// </summary>
public static class Paths
{
    /// <summary>The same place, spelt alike, <see cref="StringComparison.OrdinalIgnoreCase"/> because the platform reads it so.</summary>
    public static bool Same(string a, string b) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="path"/> is, or is inside, <paramref name="folder"/>, never a sibling that shares its spelling.</summary>
    public static bool Under(string path, string folder) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
