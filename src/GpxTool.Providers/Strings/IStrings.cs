using System.Globalization;

namespace GpxTool.Providers.Strings;

/// <summary>
/// The words the program shows, looked up by key: the code names what it means, a table says it
/// in the user's language. Handed down from the window, so every panel speaks the same one.
/// </summary>
public interface IStrings
{
    /// <summary>The words for <paramref name="key"/>. A key the table lacks comes back as itself,
    /// so a gap shows on screen instead of stopping the program.</summary>
    string this[string key] { get; }

    /// <summary>The words for <paramref name="key"/> with its names and figures put in their
    /// <c>{0}</c>, <c>{1}</c>... places, written the way <see cref="Culture"/> writes them.</summary>
    string Format(string key, params object?[] args);

    /// <summary>The language the words are read in - what a changelog is asked for in too.</summary>
    CultureInfo Culture { get; }
}
