using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Controls;

/// <summary>
/// Turns a command list into a menu: a head, a row of the commands that have
/// a glyph, then the named commands in their groups.
/// </summary>
public static class CommandMenu
{
    /// <summary>The ControlTheme every command row takes.</summary>
    private const string EntryTheme = "CommandEntry";

    /// <summary>The menu's head: an inert row that is never pressed.</summary>
    public static MenuItem Head()
    {
        // Turning off hit testing keeps the head from being pressed or highlighted. It still takes
        // up a row.
        return new MenuItem { Classes = { "head" }, IsHitTestVisible = false };
    }

    /// <summary>Lists the named commands with a separator before each one
    /// that starts a group, returning each separator with the commands above
    /// it and the commands of the group it opens.</summary>
    static List<object> Grouped(List<CommandItem> named,
        out List<(Separator Rule, List<CommandItem> Above, List<CommandItem> Below)> rules)
    {
        rules = [];
        var entries = new List<object>();
        for (var i = 0; i < named.Count; i++)
        {
            // The first named command needs no rule, because the head's separator already sits
            // above it.
            if (named[i].StartsGroup && i > 0)
            {
                // The group runs to the next group start. With no later start (-1), it runs to the
                // end of the list.
                var next = named.FindIndex(i + 1, c => c.StartsGroup);
                var rule = new Separator();
                // Above holds every earlier named command, not only the previous group. For groups
                // [a,b][c][d], the rule before d gets Above a,b,c and Below d.
                rules.Add((rule, named[..i], named[i..(next < 0 ? named.Count : next)]));
                entries.Add(rule);
            }
            entries.Add(named[i]);
        }
        return entries;
    }

    /// <summary>One MenuItem whose header is a horizontal row of the
    /// commands that have a glyph; pressing one closes the menu it is in.</summary>
    static MenuItem IconRow(IReadOnlyList<CommandItem> icons, ControlTheme bare)
    {
        var strip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var item in icons)
        {
            var button = AsButton(item);
            button.Click += (_, _) =>
            {
                // The button sits inside a MenuItem's header, so the ContextMenu holding it is
                // closed here. Outside a ContextMenu this does nothing.
                button.FindLogicalAncestorOfType<ContextMenu>()?.Close();
            };
            strip.Children.Add(button);
        }
        return new MenuItem { Classes = { "icons" }, Header = strip, Theme = bare};
    }

    /// <summary>
    /// Builds the context menu for owner. It throws when either theme cannot be found from owner.
    /// </summary>
    public static ContextMenu For(
        Control owner, MenuItem head, IReadOnlyList<CommandItem> commands, Action onOpening)
    {
        var icons = commands.Where(c => c.Glyph is not null).ToList();
        var named = commands.Where(c => c.Glyph is null).ToList();

        // The command rows take CommandEntry; the head and the icon row keep
        // MenuItem's default theme.
        var entry = (owner.TryFindResource(EntryTheme, out var resource) ? resource : null) as ControlTheme
            ?? throw new InvalidOperationException(
                "no ControlTheme 'CommandEntry' - ShellTheme defines it, "
                + "and a menu cannot be built without it.");
        // Looking up the MenuItem type as the key finds the default ControlTheme for MenuItem.
        var bare = (owner.TryFindResource(typeof(MenuItem), out var defaults) ? defaults : null) as ControlTheme
            ?? throw new InvalidOperationException(
                "no default ControlTheme for MenuItem - Fluent defines it, "
                + "and the header and the icon row cannot be kept out of the "
                + "command row's theme without it.");
        // The head's theme is set explicitly so the menu's ItemContainerTheme cannot give it
        // CommandEntry.
        head.Theme = bare;

        // The head is always followed by a separator. The icon row appears only when some command
        // has a glyph.
        List<object> entries = icons.Count > 0
            ? [head, IconRow(icons, bare), new Separator()]
            : [head, new Separator()];

        var menu = new ContextMenu
        {
            Placement = PlacementMode.Pointer,
            ItemContainerTheme = entry,
            ItemsSource = entries.Concat(Grouped(named, out var rules)).ToArray(),
        };
        // onOpening runs first, so the Shown values are current before the rules are judged.
        menu.Opening += (_, _) =>
        {
            onOpening();
            // A rule shows only with a shown command on both sides, so the menu gets no doubled,
            // leading or trailing rule.
            foreach (var (rule, above, below) in rules)
                rule.IsVisible = above.Any(c => c.Shown) && below.Any(c => c.Shown);
        };

        return menu;
    }

    /// <summary>A command as a button: its glyph, or its header for a
    /// command without one, with its tip.</summary>
    public static Button AsButton(CommandItem item, string chrome = "icon")
    {
        var button = new Button
        {
            Classes = { chrome },
            Command = item.Command,
            DataContext = item,
        };
        if (item.Glyph is null)
        {
            // Commands without a glyph show their header text.
            button.Classes.Add("wide");
            button.Bind(ContentControl.ContentProperty, new Binding("Header"));
        }
        else
            button.Content = item.Glyph;
        button.Bind(ToolTip.TipProperty, new Binding("Tip"));
        return button;
    }
}
