using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Narrows the library tree to what a typed name reaches, and when the search ends puts the
/// folders back — keeping the given paths in view, or else as they stood before.
/// </summary>
public sealed class LibrarySearch(IReadOnlyList<LibraryNode> tree)
{
    private HashSet<string>? _before;
    public string Query { get; private set; } = "";

    /// <summary>
    /// Narrows the tree to what <paramref name="query"/> reaches, and leaves it whole when it is emptied.
    /// <paramref name="keepOpen"/> is the paths to keep in view, since an open track's folder may stand closed.
    /// </summary>
    public void Search(string query, IEnumerable<string> keepOpen)
    {
        string narrow = query?.Trim() ?? "";
        // Trimming makes whitespace-only edits a no-op.
        if (narrow == Query) return;
        // The snapshot is taken only when a search starts from empty, so later edits to the query
        // never record search-opened folders as the prior state.
        if (Query.Length == 0)
        {
            _before = new HashSet<string>(
                Flat(tree).Where(n => n.IsExpanded && n.Path != null).Select(n => n.Path!),
                StringComparer.OrdinalIgnoreCase);
        }
        Query = narrow;
        if (Query.Length > 0) { Apply(); return; }

        // The search over: with paths to keep in view, a folder stands open when one of them
        // lies under it; otherwise each folder returns to how it stood when the search began.
        List<string> open = [.. keepOpen];
        HashSet<string> before = _before ?? [];
        // Cleared so the next search takes a fresh snapshot.
        _before = null;
        foreach (LibraryNode node in Flat(tree))
        {
            node.Shown = true;
            // Nodes without a path always end closed.
            node.IsExpanded = node.Path != null && (open.Count > 0
                ? open.Any(k => Paths.Under(k, node.Path))
                : before.Contains(node.Path));
        }
    }

    /// <summary>
    /// Filters the tree again as it stands, so a row whose name changed mid-search is shown or
    /// hidden at once; does nothing while nothing is searched.
    /// </summary>
    public void Apply()
    {
        if (Query.Length == 0) return;
        foreach (LibraryNode root in tree) Mark(root, false);
    }

    /// <summary>Keeps a row shown while its name matches or an ancestor's did; a folder opens when a match lies inside it.</summary>
    private bool Mark(LibraryNode node, bool above)
    {
        bool keep = Matches(node);
        bool any = false;
        // Every child must be visited, so `|=` is used rather than a short-circuiting `||`; a
        // match or a shown ancestor passes down to keep the whole subtree in view.
        foreach (LibraryNode child in node.Children) any |= Mark(child, above || keep);
        node.Shown = above || keep || any;
        // A folder opens only for a match below it, not for matching itself.
        node.IsExpanded = any;
        return keep || any;
    }

    private bool Matches(LibraryNode node) =>
        node.Name.Contains(Query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Every node in the tree, depth first.</summary>
    private static IEnumerable<LibraryNode> Flat(IEnumerable<LibraryNode> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flat(n.Children)));
}
