/*
 * Builds the shell's look into an Avalonia Styles collection: a resource dictionary of named
 * brushes and sizes, then a long ordered list of control styles that refer to those names. Colour
 * values are not created here; each key is registered as a deferred entry whose value comes from a
 * DeferredResources factory the first time it is looked up. The Dark and Light colour sets share
 * the same keys, so every style stays variant-neutral and the active theme variant picks which
 * brush a key yields. Styles are appended in source order, and where several match one control the
 * later one wins, so moving a block can change the result.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
namespace GpxTool.Shell
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class ShellTheme
    {
        /// <summary>
        /// Fills the given Styles in one pass: it assigns a new Resources dictionary and appends
        /// styles to whatever the collection already holds. It returns nothing, and calling it
        /// twice on the same collection would replace the resources and append every style a second
        /// time. The serviceProvider is only captured for the deferred factories and is not used
        /// directly here.
        /// </summary>
        public static void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // This base URI is used only by IconFont, to give the icon FontFamily a location
            // against which it is resolved.
            var baseUri = new Uri("avares://UniGpx/Theme.axaml");
            // A comma-separated family list, which Avalonia reads as an ordered fallback: the
            // first name is tried first and the second is used when it is not available.
            const string iconFontName = "Segoe Fluent Icons,Segoe MDL2 Assets";

            // Registers a value that is built on first lookup rather than now. The dictionary's
            // own provider argument is discarded and the factory is handed the serviceProvider
            // captured from Populate instead.
            void Deferred(ResourceDictionary dictionary, string key, Func<IServiceProvider, object> build)
            {
                dictionary.AddDeferred(key, _ => build(serviceProvider));
            }

            // Wraps one selector and its setters into a Style and appends it to the collection at
            // once, so the call order below is the precedence order.
            void AddStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
            {
                var style = new Style(selector);
                foreach (var setter in setters)
                {
                    style.Setters.Add(setter);
                }
                styles.Add(style);
            }

            // Produces a setter whose value is looked up by key at runtime and is looked up again
            // when resources change, which is what lets a theme-variant switch recolour controls
            // without restyling them.
            Setter Dynamic(AvaloniaProperty property, string key) => new Setter(property, new DynamicResourceExtension(key));

            // The packed ARGB value has alpha 0 with white RGB, so the brush is fully transparent;
            // each call returns a new instance.
            ImmutableSolidColorBrush Transparent() => new ImmutableSolidColorBrush(0x00FFFFFFu);

            // Builds a new FontFamily on each call from the base URI and the fallback list above.
            FontFamily IconFont() => new FontFamily(baseUri, iconFontName);

            // Top-level dictionary that ends up as styles.Resources; variant-specific entries live
            // in its ThemeDictionaries, the rest directly in it.
            var resources = new ResourceDictionary();

            // Setting the variant key on the dictionary itself and also using ThemeVariant.Dark as
            // the ThemeDictionaries key keeps both in agreement.
            var dark = new ResourceDictionary();
            ((IThemeVariantProvider)dark).Key = ThemeVariant.Dark;
            Deferred(dark, "ShellWindow", DeferredResources.DarkWindow);
            Deferred(dark, "ShellPanel", DeferredResources.DarkPanel);
            Deferred(dark, "ShellHeader", DeferredResources.DarkHeader);
            Deferred(dark, "ShellRowAlternate", DeferredResources.DarkRowAlternate);
            Deferred(dark, "ShellBorder", DeferredResources.DarkBorder);
            Deferred(dark, "ShellEdge", DeferredResources.DarkEdge);
            Deferred(dark, "ShellControl", DeferredResources.DarkControl);
            Deferred(dark, "ShellText", DeferredResources.DarkText);
            Deferred(dark, "ShellTextDim", DeferredResources.DarkTextDim);
            Deferred(dark, "ShellEcho", DeferredResources.DarkEcho);
            Deferred(dark, "ShellHover", DeferredResources.DarkHover);
            Deferred(dark, "ShellWarning", DeferredResources.DarkWarning);
            Deferred(dark, "ShellProblem", DeferredResources.DarkProblem);
            // Only keys registered in both this and the Light dictionary change with the theme; a
            // key present in just one would resolve only under that variant.
            resources.ThemeDictionaries.Add(ThemeVariant.Dark, dark);

            // Mirrors the Dark block key for key, in the same order, with Light factories.
            var light = new ResourceDictionary();
            ((IThemeVariantProvider)light).Key = ThemeVariant.Light;
            Deferred(light, "ShellWindow", DeferredResources.LightWindow);
            Deferred(light, "ShellPanel", DeferredResources.LightPanel);
            Deferred(light, "ShellHeader", DeferredResources.LightHeader);
            Deferred(light, "ShellRowAlternate", DeferredResources.LightRowAlternate);
            Deferred(light, "ShellBorder", DeferredResources.LightBorder);
            Deferred(light, "ShellEdge", DeferredResources.LightEdge);
            Deferred(light, "ShellControl", DeferredResources.LightControl);
            Deferred(light, "ShellText", DeferredResources.LightText);
            Deferred(light, "ShellTextDim", DeferredResources.LightTextDim);
            Deferred(light, "ShellEcho", DeferredResources.LightEcho);
            Deferred(light, "ShellHover", DeferredResources.LightHover);
            Deferred(light, "ShellWarning", DeferredResources.LightWarning);
            Deferred(light, "ShellProblem", DeferredResources.LightProblem);
            resources.ThemeDictionaries.Add(ThemeVariant.Light, light);

            // These two deferred entries sit outside ThemeDictionaries, so one value serves both
            // variants.
            Deferred(resources, "TargetIcon", DeferredResources.TargetIcon);
            Deferred(resources, "CommandEntry", DeferredResources.CommandEntry);
            // All three menu-flyout spacing entries are set to zero on every side, so menus drawn
            // through these keys get no inner margin or padding from them.
            resources.Add("MenuFlyoutScrollerMargin", new Thickness(0d, 0d, 0d, 0d));
            resources.Add("MenuFlyoutThemePadding", new Thickness(0d, 0d, 0d, 0d));
            resources.Add("MenuFlyoutPresenterThemePadding", new Thickness(0d, 0d, 0d, 0d));
            // Resources are attached before any style is added; the styles only carry keys, and
            // lookups happen when controls resolve them.
            styles.Resources = resources;

            // Every Window gets the themed background and a 12 pt base font size, which other
            // styles below repeat or override for specific controls.
            AddStyle(x => x.OfType<Window>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellWindow"),
                new Setter(TemplatedControl.FontSizeProperty, 12d));

            AddStyle(x => x.OfType<TextBlock>(),
                Dynamic(TextBlock.ForegroundProperty, "ShellText"));

            // Thickness arguments run left, top, right, bottom, so a header gets only a 1 px
            // bottom line; status bars further down use the top edge instead.
            AddStyle(x => x.OfType<Border>().Class("header"),
                Dynamic(Border.BackgroundProperty, "ShellHeader"),
                Dynamic(Border.BorderBrushProperty, "ShellBorder"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 1d)),
                new Setter(Layoutable.HeightProperty, 22d));

            // Text inside a header border is inset 8 px from the left and centred vertically
            // within the 22 px header height set just above.
            AddStyle(x => x.OfType<Border>().Class("header").Descendant().OfType<TextBlock>(),
                new Setter(Layoutable.MarginProperty, new Thickness(8d, 0d, 0d, 0d)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.FontSizeProperty, 12d));

            AddStyle(x => x.OfType<Border>().Class("panel"),
                Dynamic(Border.BackgroundProperty, "ShellPanel"));

            // Lists and trees share the panel background and drop their border and padding so they
            // sit flush inside panels.
            AddStyle(x => x.OfType<ListBox>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellPanel"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));

            AddStyle(x => x.OfType<TreeView>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellPanel"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));

            // Rows are at least 20 px tall with 4 px side and 1 px vertical padding and square
            // corners; the tree item style below uses identical values.
            AddStyle(x => x.OfType<ListBoxItem>(),
                new Setter(Layoutable.MinHeightProperty, 20d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4d, 1d, 4d, 1d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"));

            AddStyle(x => x.OfType<TreeViewItem>(),
                new Setter(Layoutable.MinHeightProperty, 20d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4d, 1d, 4d, 1d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"));

            // Hover and selection colours are set on the template's ContentPresenter, the part
            // that paints a list row's background, not on the ListBoxItem itself.
            AddStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellHover"));

            // Tree rows are painted through the template part named PART_LayoutRoot, so tree hover
            // and selection styles target that Border by name.
            AddStyle(x => x.OfType<TreeViewItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BackgroundProperty, "ShellHover"));

            AddStyle(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellEcho"));

            // Added after the plain selected-row style, so inside a list marked "accent" a
            // selected row uses the selection brush instead of the echo brush.
            AddStyle(x => x.OfType<ListBox>().Class("accent").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellSelection"));

            AddStyle(x => x.OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BackgroundProperty, "ShellEcho"));

            AddStyle(x => x.OfType<TreeView>().Class("accent").Descendant().OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BackgroundProperty, "ShellSelection"));

            // The dropTarget class draws a 1 px selection-coloured outline on all sides; four
            // blocks cover tree rows, list rows, whole lists and whole trees.
            AddStyle(x => x.OfType<TreeViewItem>().Class("dropTarget").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BorderBrushProperty, "ShellSelection"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));

            AddStyle(x => x.OfType<ListBoxItem>().Class("dropTarget").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BorderBrushProperty, "ShellSelection"),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));

            AddStyle(x => x.OfType<ListBox>().Class("dropTarget"),
                Dynamic(TemplatedControl.BorderBrushProperty, "ShellSelection"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));

            AddStyle(x => x.OfType<TreeView>().Class("dropTarget"),
                Dynamic(TemplatedControl.BorderBrushProperty, "ShellSelection"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));

            // Splitters use the border brush and have their minimum sizes cleared so a thin
            // splitter is not enlarged by a default minimum.
            AddStyle(x => x.OfType<GridSplitter>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellBorder"),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d));

            AddStyle(x => x.OfType<GridSplitter>().Class(":pointerover"),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellSelection"));

            AddStyle(x => x.OfType<TabControl>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellPanel"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));

            // Tabs are fixed at 22 px high; unselected tabs take the window background and dimmed
            // text, and the selected-tab style next switches to panel background and full text
            // colour.
            AddStyle(x => x.OfType<TabItem>(),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.HeightProperty, 22d),
                new Setter(Layoutable.MinHeightProperty, 22d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 0d, 10d, 0d)),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 0d)),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellWindow"),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellTextDim"));

            AddStyle(x => x.OfType<TabItem>().Class(":selected"),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellPanel"),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"));

            // Only the selected tab's PART_SelectedPipe border is coloured with the selection
            // brush.
            AddStyle(x => x.OfType<TabItem>().Class(":selected").Template().OfType<Border>().Name("PART_SelectedPipe"),
                Dynamic(Border.BackgroundProperty, "ShellSelection"));

            // The tab's layout root takes its background from the TabItem through a template
            // binding, which is what makes the Background setters on the two tab styles above
            // visible.
            AddStyle(x => x.OfType<TabItem>().Template().OfType<Border>().Name("PART_LayoutRoot"),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty)));

            AddStyle(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellHover"));

            // Pressed buttons use a separate idle-selection key, distinct from the brush used for
            // selected items.
            AddStyle(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellSelectionIdle"));

            // A disabled button's presenter falls back to the button's own Background through a
            // template binding; the next style, with the same selector, dims its text.
            AddStyle(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty)));

            AddStyle(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.ForegroundProperty, "ShellTextDim"));

            AddStyle(x => x.OfType<Border>().Class("tools"),
                Dynamic(Border.BorderBrushProperty, "ShellEdge"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 1d, 0d, 0d)));

            // Chips are compact pill buttons: 10 px corner radius on all corners, 11 pt text and
            // no minimum height.
            AddStyle(x => x.OfType<Button>().Class("chip"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9d, 2d, 9d, 2d)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10d, 10d, 10d, 10d)));

            // OfType matches Button exactly, so these general button values do not reach
            // subclasses such as ToggleButton; the Is-based styles below are the ones that cover
            // those.
            AddStyle(x => x.OfType<Button>(),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8d, 2d, 8d, 2d)),
                new Setter(Layoutable.MinHeightProperty, 20d),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellControl"),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)));

            // Is matches Button and its subclasses, so gutter toggle buttons are included; this
            // block comes after the general button style, so for gutter buttons its size, padding,
            // corners, background and border take over. Gutter buttons rest at 0.22 opacity.
            AddStyle(x => x.Is<Button>().Class("gutter"),
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"),
                new Setter(Visual.OpacityProperty, 0.22d));

            // A checked gutter toggle stays at 0.85 opacity rather than fading back to the 0.22
            // resting value.
            AddStyle(x => x.OfType<ToggleButton>().Class("gutter").Class(":checked"),
                new Setter(Visual.OpacityProperty, 0.85d));

            // Hovering a list row raises every gutter button inside it to 0.85, and hovering the
            // button itself (three blocks down) brings it to full opacity.
            AddStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Descendant().Is<Button>().Class("gutter"),
                new Setter(Visual.OpacityProperty, 0.85d));

            AddStyle(x => x.Is<Button>().Class("gutter").Class(":pointerover"),
                new Setter(Visual.OpacityProperty, 1d));

            AddStyle(x => x.Is<Button>().Class("gutter").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, Transparent()));

            // Close gutter buttons are hidden (opacity 0) while their row is idle. Trace for a
            // close button in a hovered row: 227 gives 0.22, 241 gives 0.85, this block gives 0,
            // the next gives 0.85; the last match wins, so it shows at 0.85, and hovering the
            // button adds 1.
            AddStyle(x => x.OfType<ListBoxItem>().Descendant().Is<Button>().Class("gutter").Class("close"),
                new Setter(Visual.OpacityProperty, 0d));

            // Must stay after the hide rule above; with the two swapped, a close button in a
            // hovered row would stay at opacity 0.
            AddStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Descendant().Is<Button>().Class("gutter").Class("close"),
                new Setter(Visual.OpacityProperty, 0.85d));

            AddStyle(x => x.Is<Button>().Class("gutter").Class("close").Class(":pointerover"),
                new Setter(Visual.OpacityProperty, 1d));

            // Row icons use the icon font at 13 pt in a fixed 19 px wide column, so text after the
            // icon lines up across rows.
            AddStyle(x => x.OfType<TextBlock>().Class("rowIcon"),
                new Setter(TextBlock.FontFamilyProperty, IconFont()),
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(Layoutable.WidthProperty, 19d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Dynamic(TextBlock.ForegroundProperty, "ShellTextDim"));

            // Text marked empty is drawn at 45% opacity.
            AddStyle(x => x.OfType<TextBlock>().Class("empty"),
                new Setter(Visual.OpacityProperty, 0.45d));

            AddStyle(x => x.OfType<TextBox>().Class("rowEdit"),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2d, 0d, 2d, 0d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d)),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellControl"),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"),
                Dynamic(TemplatedControl.BorderBrushProperty, "ShellSelection"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));

            AddStyle(x => x.OfType<TextBox>().Class("search"),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 3d, 6d, 3d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d)));

            AddStyle(x => x.OfType<Border>().Class("status"),
                Dynamic(Border.BackgroundProperty, "ShellHeader"),
                Dynamic(Border.BorderBrushProperty, "ShellBorder"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 1d, 0d, 0d)),
                new Setter(Layoutable.HeightProperty, 22d));

            AddStyle(x => x.OfType<TextBlock>().Class("dim"),
                Dynamic(TextBlock.ForegroundProperty, "ShellTextDim"));

            // Inside an accent list, all text in a selected row switches to the on-accent colour
            // so it stays readable on the selection brush.
            AddStyle(x => x.OfType<ListBox>().Class("accent").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>(),
                Dynamic(TextBlock.ForegroundProperty, "ShellOnAccent"));

            // The direct-child Panel step limits the match to the selected item's own content;
            // text in nested child items is reached through a nested TreeViewItem, not a Panel, so
            // it keeps its normal colour.
            AddStyle(x => x.OfType<TreeView>().Class("accent").Descendant().OfType<TreeViewItem>().Class(":selected").Child().Is<Panel>().Descendant().OfType<TextBlock>(),
                Dynamic(TextBlock.ForegroundProperty, "ShellOnAccent"));

            // Same path as above narrowed to rowIcon; coming later, it gives icons in a selected
            // accent row the dimmer on-accent colour while other text keeps the brighter one.
            AddStyle(x => x.OfType<TreeView>().Class("accent").Descendant().OfType<TreeViewItem>().Class(":selected").Child().Is<Panel>().Descendant().OfType<TextBlock>().Class("rowIcon"),
                Dynamic(TextBlock.ForegroundProperty, "ShellOnAccentDim"));

            // Question bars get a 2 px warning-coloured bottom edge and a shadow offset 2 px
            // downward with a 10 px blur, no spread and a semi-transparent black colour.
            AddStyle(x => x.OfType<Border>().Class("question"),
                Dynamic(Border.BackgroundProperty, "ShellHeader"),
                Dynamic(Border.BorderBrushProperty, "ShellWarning"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 2d)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 10 0 #60000000")));

            // Scrollbar tracks are transparent so the surface behind them shows through.
            AddStyle(x => x.OfType<ScrollBar>(),
                new Setter(TemplatedControl.BackgroundProperty, Transparent()));

            AddStyle(x => x.OfType<ContextMenu>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellPanel"),
                Dynamic(TemplatedControl.BorderBrushProperty, "ShellEdge"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.FontSizeProperty, 12d));

            // Zeroing the items presenter margin lets menu items run to the context menu's 1 px
            // border.
            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<ItemsPresenter>(),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 0d)));

            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>(),
                new Setter(Layoutable.MinHeightProperty, 20d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8d, 1d, 8d, 1d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"));

            // Head items are shown with dimmed text at full opacity.
            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class("head"),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellTextDim"),
                new Setter(Visual.OpacityProperty, 1d));

            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class("head").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BackgroundProperty, "ShellHeader"));

            // Disabled menu items dim only their header text, through the presenter named
            // PART_HeaderPresenter.
            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"),
                Dynamic(ContentPresenter.ForegroundProperty, "ShellTextDim"));

            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BackgroundProperty, "ShellHover"));

            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<Separator>(),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellHeader"),
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 2d, 0d, 2d)));

            // Menu items marked icons get tighter 3 px / 2 px padding and the panel background on
            // their layout root.
            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class("icons"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(3d, 2d, 3d, 2d)));

            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class("icons").Template().OfType<Border>().Name("PART_LayoutRoot"),
                Dynamic(Border.BackgroundProperty, "ShellPanel"));

            // Added after the icons background rule, so hovering an icons item clears its layout
            // root to transparent instead of showing the panel colour.
            AddStyle(x => x.OfType<ContextMenu>().Descendant().OfType<MenuItem>().Class("icons").Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
                new Setter(Border.BackgroundProperty, Transparent()));

            // Icon buttons render their glyph text in the icon font at 14 pt in a fixed 30 by 24
            // px box, centred, over a transparent background.
            AddStyle(x => x.OfType<Button>().Class("icon"),
                new Setter(TemplatedControl.FontFamilyProperty, IconFont()),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d)),
                new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            // The presenter itself is made transparent and rounded to match the button, so hover
            // and press colours below appear only through these presenter setters.
            AddStyle(x => x.OfType<Button>().Class("icon").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, Transparent()),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d)));

            AddStyle(x => x.OfType<Button>().Class("icon").Class(":pointerover").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellHover"));

            AddStyle(x => x.OfType<Button>().Class("icon").Class(":pressed").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellSelectionIdle"));

            AddStyle(x => x.OfType<Button>().Class("icon").Class(":disabled").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, Transparent()));

            AddStyle(x => x.OfType<Button>().Class("icon").Class(":disabled").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.ForegroundProperty, "ShellTextDim"));

            AddStyle(x => x.OfType<Border>().Class("floating"),
                Dynamic(Border.BackgroundProperty, "ShellPanel"),
                Dynamic(Border.BorderBrushProperty, "ShellBorder"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(3d, 3d, 3d, 3d)),
                new Setter(Decorator.PaddingProperty, new Thickness(5d, 4d, 5d, 4d)));

            AddStyle(x => x.OfType<Border>().Class("top").Descendant().OfType<TextBlock>().Class("scope"),
                Dynamic(TextBlock.ForegroundProperty, "ShellTextDim"),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(9d, 0d, 5d, 0d)));

            // Adding wide to an icon button switches it back to the ordinary content font at 11
            // pt, and a NaN width clears the fixed 30 px so the button sizes to its text.
            AddStyle(x => x.OfType<Button>().Class("icon").Class("wide"),
                Dynamic(TemplatedControl.FontFamilyProperty, "ContentControlThemeFontFamily"),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7d, 0d, 7d, 0d)));

            // Inside a floating border, wide icon buttons are enlarged to 12 pt with 9 px side
            // padding; being later, this overrides the plain wide values above.
            AddStyle(x => x.OfType<Border>().Class("floating").Descendant().OfType<Button>().Class("icon").Class("wide"),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9d, 0d, 9d, 0d)));

            AddStyle(x => x.OfType<Border>().Class("historyBar"),
                Dynamic(Border.BorderBrushProperty, "ShellBorder"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 1d, 0d, 0d)),
                new Setter(Decorator.PaddingProperty, new Thickness(4d, 4d, 4d, 4d)));

            AddStyle(x => x.OfType<Border>().Class("layers").Descendant().OfType<TextBlock>().Class("scope"),
                Dynamic(TextBlock.ForegroundProperty, "ShellTextDim"),
                new Setter(TextBlock.FontSizeProperty, 12d));

            AddStyle(x => x.OfType<Border>().Class("layers").Descendant().OfType<Button>().Class("icon"),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 24d));

            // Within a layers border, wide icon buttons drop the 26 px width set just above and
            // size to content, keeping the 24 px height.
            AddStyle(x => x.OfType<Border>().Class("layers").Descendant().OfType<Button>().Class("icon").Class("wide"),
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.FontSizeProperty, 12d));

            // Glyph text inside a layers toggle uses the icon font at 16 pt, centred vertically.
            AddStyle(x => x.OfType<ToggleButton>().Class("layers").Descendant().OfType<TextBlock>().Class("glyph"),
                new Setter(TextBlock.FontFamilyProperty, IconFont()),
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Map buttons are 30 px high with a 1 px themed border and 3 px corners and show
            // glyphs from the icon font; Is makes this apply to ToggleButton map buttons as well.
            AddStyle(x => x.Is<Button>().Class("mapButton"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8d, 0d, 8d, 0d)),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d, 3d, 3d, 3d)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                Dynamic(TemplatedControl.BorderBrushProperty, "ShellBorder"),
                Dynamic(TemplatedControl.BackgroundProperty, "ShellControl"),
                Dynamic(TemplatedControl.ForegroundProperty, "ShellText"),
                new Setter(TemplatedControl.FontFamilyProperty, IconFont()),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            AddStyle(x => x.Is<Button>().Class("mapButton").Class(":pointerover").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellHover"));

            AddStyle(x => x.Is<Button>().Class("mapButton").Class(":pressed").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellSelectionIdle"));

            // A checked map toggle keeps the selection brush on its presenter, so its on state
            // shows without hovering.
            AddStyle(x => x.OfType<ToggleButton>().Class("mapButton").Class(":checked").Template().OfType<ContentPresenter>(),
                Dynamic(ContentPresenter.BackgroundProperty, "ShellSelection"));

            // Badge text in a layers toggle uses the normal text colour at 12 pt.
            AddStyle(x => x.OfType<ToggleButton>().Class("layers").Descendant().OfType<TextBlock>().Class("badge"),
                new Setter(TextBlock.FontSizeProperty, 12d),
                Dynamic(TextBlock.ForegroundProperty, "ShellText"));
        }
    }
}
