/*
 * Builds the layers drawer of the desktop map as code-built Avalonia controls: a toggle button
 * whose badge shows the layer count, and a panel holding one row per layer, a slope legend and an
 * Add Layer menu. The panel is driven by a LayersViewModel: its Changed event refreshes the badge,
 * and its Rearranged event runs a local Rebuild that clears and refills the rows, the menu and the
 * add button's state. Each row's controls call back into the view model by layer id, and the
 * caller's delegates supply centring, the layers that can be added back and any reason adding is
 * refused.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GpxTool.Providers.Map;
using GpxTool.Providers.Strings;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Controls;

/// <summary>
/// The layers drawer of the desktop map: the button that opens it, its rows and the
/// Add-Layer menu.
/// </summary>
public static class LayersPanel
{
    // Icon-font glyphs: the layer stack, the eye open and struck through, up, down,
    // the centre target, the remove cross and add.
    private const string LayersGlyph = "\uE81E";
    private const string VisibleGlyph = "\uE7B3";
    private const string HiddenGlyph = "\uED1A";
    private const string UpGlyph = "\uE74A";
    private const string DownGlyph = "\uE74B";
    private const string CentreGlyph = "\uE9A6";
    private const string RemoveGlyph = "\uE711";
    private const string AddGlyph = "\uE710";

    public static ToggleButton Button(LayersViewModel layers, IStrings strings)
    {
        var count = new TextBlock { Classes = { "badge" }, VerticalAlignment = VerticalAlignment.Center };
        // The badge follows every Changed event. The line below fills it once because the handler
        // only runs on the next change.
        layers.Changed += () => count.Text = layers.Stack.Count.ToString();
        count.Text = layers.Stack.Count.ToString();

        return new ToggleButton
        {
            Classes = { "mapButton", "layers" },
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { new TextBlock { Classes = { "glyph" }, Text = LayersGlyph }, count } },
            [ToolTip.TipProperty] = strings["Panel.Layers"],
        };
    }

    /// <summary>The layers panel: one row per layer, the slope legend and the
    /// Add Layer menu.</summary>
    public static Control Build(LayersViewModel layers, IStrings strings,
        Action<MapLayer> centre, Func<IReadOnlyList<(string Id, string Name)>> available,
        Action<string> addBack, Func<string?> addRefusal, ShellViewModel? shell = null)
    {
        // The rows and the Add Layer menu are rebuilt whenever the set is rearranged.
        var rows = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };

        var menu = new MenuFlyout();

        // The button opens the flyout menu. Its enabled state and tooltip are set by Rebuild, not
        // here.
        var add = new Button { Name = "LayersAdd", Classes = { "icon", "wide" }, Content = AddGlyph + " " + strings["Command.AddLayer"], HorizontalAlignment = HorizontalAlignment.Left, Flyout = menu };

        // Rebuild runs once at build time and again on every Rearranged event. It replaces all
        // rows and menu items rather than patching them.
        void Rebuild()
        {
            rows.Children.Clear();
            var origins = available();
            // With no layers, the message depends on whether anything can be added back. If
            // available() lists layers, it says all were removed. Otherwise it says there are
            // none.
            if (layers.Stack.Count == 0)
                rows.Children.Add(new TextBlock
                {
                    Classes = { "dim" },
                    Text = strings[origins.Count > 0 ? "Panel.LayersAllRemoved" : "Panel.LayersEmpty"],
                });
            foreach (var entry in layers.Stack)
            {
                rows.Children.Add(Row(layers, strings, entry, centre));

                // The slope overlay's row is followed by its legend.
                if (entry.Id == "slope" && shell is not null)
                    rows.Children.Add(Legend(strings, shell.Settings.SlopeBreakpoints));
            }

            menu.Items.Clear();

            foreach (var (id, name) in origins)
            {
                var item = new MenuItem { Header = name };
                // The flyout is hidden before addBack runs. The menu's items are only replaced by
                // the next Rebuild.
                item.Click += (_, _) => { menu.Hide(); addBack(id); };
                menu.Items.Add(item);
            }

            // A null refusal enables the button with its plain tooltip. Any other string disables
            // it and becomes the tooltip, giving the reason.
            var refusal = addRefusal();
            add.IsEnabled = refusal is null;
            ToolTip.SetTip(add, refusal ?? strings["Command.AddLayer"]);
        }

        var panel = new Border
        {
            Classes = { "floating", "layers" },
            Child = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Classes = { "scope" }, Text = strings["Panel.Layers"] },
                    rows,
                    add,
                },
            },
        };

        // The handler is subscribed before the first Rebuild call, so the panel is filled now and
        // again after each rearrangement.
        layers.Rearranged += Rebuild;
        Rebuild();

        return panel;
    }

    /// <summary>One row: the name with the source underneath, the eye, opacity,
    /// up, down, centre and remove.</summary>
    private static Control Row(LayersViewModel layers, IStrings strings, MapLayer entry,
        Action<MapLayer> centre)
    {
        // The name with its source under it.
        var info = new StackPanel
        {
            Orientation = Orientation.Vertical,
            MaxWidth = 150,
            Children =
            {
                new TextBlock { Text = entry.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Classes = { "dim" }, Text = entry.Source, TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };

        // The Layer.Opacity string is a format pattern filled with the whole-percent opacity. It
        // is redrawn on each slider move.
        var figure = new TextBlock { Classes = { "dim" }, Width = 34, VerticalAlignment = VerticalAlignment.Center, Text = string.Format(strings["Layer.Opacity"], entry.Opacity) };
        var opacity = new Slider { Minimum = 0, Maximum = 100, Value = entry.Opacity, Width = 80, VerticalAlignment = VerticalAlignment.Center };
        opacity.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the slider, so all but Value are
            // ignored.
            if (e.Property != RangeBase.ValueProperty) return;
            // The slider's double is rounded to a whole percent before it reaches the view model.
            // For example, 42.6 becomes 43, and with the default rounding 42.5 becomes 42.
            var value = (int)Math.Round(opacity.Value);
            figure.Text = string.Format(strings["Layer.Opacity"], value);
            layers.SetOpacity(entry.Id, value);
        };

        // The eye is built with a no-op action because its real click handler, added below, must
        // refer to the button itself to swap its glyph.
        var eye = Icon(entry.Visible ? VisibleGlyph : HiddenGlyph, strings["Layer.Visible"], () => { });
        eye.Click += (_, _) =>
        {
            // The current state is looked up by id because the captured entry holds the visibility
            // from when the row was built. A layer no longer found is ignored.
            var row = layers.Find(entry.Id);
            if (row is null) return;
            layers.Show(entry.Id, !row.Visible);
            eye.Content = row.Visible ? HiddenGlyph : VisibleGlyph;
        };

        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                info,
                eye,
                opacity,
                figure,
                Icon(UpGlyph, strings["Layer.Up"], () => layers.MoveUp(entry.Id)),
                Icon(DownGlyph, strings["Layer.Down"], () => layers.MoveDown(entry.Id)),
                Icon(CentreGlyph, strings["Layer.Centre"], () => centre(entry)),
                Icon(RemoveGlyph, strings["Layer.Remove"], () => layers.Remove(entry.Id)),
            },
        };
    }

    /// <summary>The slope legend: one swatch per breakpoint with its band's word,
    /// coloured from <see cref="SlopeTileSource.Colours"/> like the map.</summary>
    private static Control Legend(IStrings strings, IReadOnlyList<double> breakpoints)
    {
        // The legend reads no state and is rebuilt with the rows on each rearrangement.
        var row = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Avalonia.Thickness(4, 0, 0, 6),
        };
        // Bands run from 1 to the breakpoint count, and band 0 gets no swatch. Indices past the
        // ends of Colours and SlopeBands are clamped to their last item. For example, with three
        // breakpoints but only three colours, band 3 uses Colours[2].
        for (var band = 1; band <= breakpoints.Count; band++)
        {
            var colour = SlopeTileSource.Colours[Math.Min(band, SlopeTileSource.Colours.Count - 1)];
            // Each band is labelled with its word and the breakpoint at band - 1, its lower bound,
            // shown in the current culture.
            var word = strings[Text.SlopeBands[Math.Min(band, Text.SlopeBands.Length - 1)]];
            row.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                Children =
                {
                    new Border
                    {
                        Width = 10,
                        Height = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = new SolidColorBrush(Color.FromArgb(colour.Alpha, colour.Red, colour.Green, colour.Blue)),
                    },
                    new TextBlock { Classes = { "dim" }, Text = word + " " + breakpoints[band - 1].ToString(System.Globalization.CultureInfo.CurrentCulture) + " %" },
                },
            });
        }
        return row;
    }

    /// <summary>
    /// Shared by the row buttons: each gets the icon class, the glyph as content, the tooltip, and
    /// a Click that runs the given action.
    /// </summary>
    private static Button Icon(string glyph, string tip, Action run)
    {
        var button = new Button { Classes = { "icon" }, Content = glyph, Margin = new Avalonia.Thickness(1, 0) };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => run();
        return button;
    }
}
