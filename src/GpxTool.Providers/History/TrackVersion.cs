namespace GpxTool.Providers.History;

/// <summary>
/// One version of one file in the library's history. A named version carries its name as
/// its description; a moved one only changed where the file lives; an unsaved one was
/// recorded while editing and never written to the file.
/// </summary>
public sealed record TrackVersion(
    string Id, DateTimeOffset When, string Description, bool Named, bool Moved, bool Unsaved);

/// <summary>A file whose edits a run recorded unsaved, and the last of those versions.</summary>
public sealed record UnsavedFile(string Path, TrackVersion Version);
