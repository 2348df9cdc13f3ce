using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Controls;

/// <summary>
/// The floating button groups over the map: the corner tools, the magnet toggle and
/// the solo bar.
/// </summary>
public static class MapBars
{
    /// <summary>
    /// One button per item, in list order, left to right.
    /// </summary>
    public static Control Corner(IReadOnlyList<CommandItem> items)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var item in items)
            stack.Children.Add(CommandMenu.AsButton(item, "mapButton"));
        return stack;
    }

    // Starts hidden; its checked state follows the shell's Magnet both ways.
    public static ToggleButton Magnet(CommandItem item, ShellViewModel shell) => new()
    {
        Name = "Magnet",
        Classes = { "mapButton" },
        DataContext = item,
        IsVisible = false,
        // A magnet: the horseshoe and its two squared ends.
        Content = new PathIcon
        {
            Width = 16,
            Height = 16,
            Data = Geometry.Parse("M3,1 H7 V4 H3 Z M13,1 H17 V4 H13 Z M3,5.5 H7 V9 A3,3 0 0 0 13,9 V5.5 H17 V9 A7,7 0 0 1 3,9 Z"),
        },
        [!ToggleButton.IsCheckedProperty] = new Binding(nameof(ShellViewModel.Magnet)) { Source = shell, Mode = BindingMode.TwoWay },
        [!ToolTip.TipProperty] = new Binding(nameof(CommandItem.Tip)),
    };

    // The scope first, then the track's bound text, then one button per command.
    public static Control Solo(string scope, BindingBase track, IReadOnlyList<CommandItem> items)
    {
        // Everything sits in one horizontal row: scope, figure, then the commands.
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        left.Children.Add(new TextBlock { Classes = { "scope" }, Text = scope });
        var figure = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 6, 0) };
        // Bound rather than set once, so the figure follows the track while the bar is up.
        figure.Bind(TextBlock.TextProperty, track);
        left.Children.Add(figure);

        // Icon-styled here, unlike the corner's map buttons, to sit in the narrower bar.
        foreach (var item in items)
            left.Children.Add(CommandMenu.AsButton(item, "icon"));

        // The floating and top classes place the bar over the map.
        return new Border { Classes = { "floating", "top" }, Child = left };
    }
}
