using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

/// <summary>One row of the library tree — a folder or a GPX file.</summary>
public sealed class LibraryNode : ObservableObject
{
    private bool expanded;
    private bool shown = true;

    public LibraryNode(string name, string path, LibraryFile? file)
    {
        Name = name;
        Path = path;
        File = file;
        Children = [];
    }

    public string Name { get; }
    public string Path { get; }
    public LibraryFile? File { get; }
    public ObservableCollection<LibraryNode> Children { get; }

    /// <summary>The attached device this row stands for, if any.</summary>
    public PluggedDevice? Device { get; init; }

    /// <summary>Whether the row is unfolded in the tree.</summary>
    public bool IsExpanded
    {
        get => expanded;
        set => SetProperty(ref expanded, value);
    }

    /// <summary>False while a search does not match this row or anything beneath it and it is hidden.</summary>
    public bool Shown
    {
        get => shown;
        set => SetProperty(ref shown, value);
    }

    /// <summary>
    /// A family's spine row carries its file, so it is not a folder even though it holds children.
    /// </summary>
    public bool IsFolder => File == null;
    /// <summary>
    /// Reads Children at call time, so it is only current once the tree has been built.
    /// </summary>
    public bool IsEmptyFolder => IsFolder && Children.Count == 0;

    /// <summary>What stands before a folder's name — blank once it holds files, which the
    /// row says for it, so a full folder reads on its name alone.</summary>
    public string RowMark => IsFolder && Children.Count > 0 ? "" : Glyph;

    /// <summary>One look per kind of file — what the row is — so tracks, formats of
    /// interchange and sets read apart without the name being opened.</summary>
    public string Glyph => File?.Kind switch
    {
        null => "\uE8B7",
        LibraryFileKind.Unreadable => "\uE7BA",
        LibraryFileKind.Map => "\uE81E",
        _ => GpxTool.Gpx.ForeignFormats.Of(File!.Path)?.Extension switch
        {
            "kml" or "kmz" => "\uE774",
            "wpt" or "fit" => "\uE8EA",
            null => File!.IsCompound ? "\uE8FD" : "\uE8A5",
            _ => "\uE7C3",
        },
    };
}
