using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Templates;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Media;
using GpxTool.Providers.Strings;
using GpxTool.Providers.Routing;
using GpxTool.Settings;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

/// <summary>The settings screen: one tab per area, with Cancel and Validate along the foot.</summary>
public sealed class SettingsView : UserControl
{
    // The accent presets offered beside the accent box.
    private static readonly string[] AccentPresets = ["#F28C1B", "#E5534B", "#D4A72C",
        "#2EA043", "#1F9CA3", "#3D8BFD", "#A371F7"];
    private readonly SettingsViewModel _model;
    private readonly IStrings _strings;
    /// <summary>
    /// May be null; the General tab then names AppSettings.DefaultPath as the file.
    /// </summary>
    private readonly string? _path;
    private readonly TabControl _tabs = new() { Name = "SettingsTabs" };
    private readonly Button _validate;
    private readonly TextBlock _message = new()
    {
        Classes = { "dim" },
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(8, 0),
    };
    /// <summary>
    /// Both are replaced by each Updates() build, so ShowUpdate writes to the latest Updates tab;
    /// before the first Open they belong to no page and nothing shows.
    /// </summary>
    private TextBlock _updateResult = new();
    private Button _updateAction = new();

    public event Action<AppSettings>? Validated;
    public event Action? Cancelled;
    /// <summary>Fires when the Updates tab asks to check for updates.</summary>
    public event Action? CheckForUpdates;

    /// <summary>Shows the check's outcome on the Updates tab, with one action when there
    /// is something to be done about it ("Download and install", "Restart").</summary>
    public void ShowUpdate(string text, (string Label, Action Do)? action)
    {
        _updateResult.Text = text;
        _updateAction.IsVisible = action != null;
        _updateAction.Content = action?.Label;
        _updateAction.Tag = action?.Do;
    }

    public SettingsView(SettingsViewModel model, IStrings strings, string? path)
    {
        _model = model; _strings = strings; _path = path;

        _validate = new Button { Name = "SettingsValidate", Content = strings["Settings.Validate"],
            Margin = new Thickness(4, 0) };
        var cancel = new Button { Name = "SettingsCancel", Content = strings["Settings.Cancel"],
            Margin = new Thickness(4, 0) };
        _validate.Click += (_, _) => Validate();
        cancel.Click += (_, _) => Cancelled?.Invoke();
        // Escape cancels, as the Cancel button does.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { Cancelled?.Invoke(); e.Handled = true; } };

        // One action row along the foot, fixed beside the tabs rather than scrolling with them.
        static Control Place(Control control, int column)
        { Grid.SetColumn(control, column); return control; }
        // The message column takes the remaining width and trims with an ellipsis; the buttons
        // keep their size.
        var bar = new Border { Classes = { "historyBar" }, Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children = { _message, Place(cancel, 1), Place(_validate, 2) },
        } };
        DockPanel.SetDock(bar, Dock.Bottom);

        // The bar is docked bottom first, and the tabs, as the DockPanel's last child, fill what
        // is left.
        Content = new Border { Classes = { "panel" }, Child = new DockPanel
        {
            Children = { bar, _tabs },
        } };
    }

    /// <summary>The tabs, in order, each with the builder of its page.</summary>
    private IEnumerable<(string Header, Func<Control> Build)> Tabs() =>
    [
        ("Settings.General", General), ("Settings.Maps", Maps),
        ("Settings.Editing", Editing), ("Settings.Elevation", Elevation),
        ("Settings.Routing", Routing), ("Settings.Updates", Updates),
        ("Settings.Devices", Devices),
    ];

    /// <summary>Opens the screen on the current settings.</summary>
    public void Open(AppSettings current)
    {
        _model.Edit(current);

        // Rebuilt on each opening, so the page is never stale.
        // The open tab is kept across that rebuild.
        int keep = Math.Max(_tabs.SelectedIndex, 0);
        _tabs.Items.Clear();
        foreach (var (header, build) in Tabs())
            _tabs.Items.Add(new TabItem { Header = _strings[header], Content = build() });
        // A -1 read before the rebuild became 0, the first tab. The tab is kept by index, so Tabs
        // must keep its order.
        _tabs.SelectedIndex = keep;

        // Run after the rebuild so the Validate button and message reflect the settings just
        // loaded.
        Refresh();
    }

    private void Validate()
    {
        AppSettings written;
        // Only these three failures are shown in the message and keep the screen open; any other
        // exception propagates, and Validated is raised only on success.
        try { written = _model.Write(_path); }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        { _message.Text = e.Message; ToolTip.SetTip(_message, e.Message); return; }

        Validated?.Invoke(written);
    }

    /// <summary>Whether validating is refused, and why if it is.</summary>
    private void Refresh()
    {
        string? refusal = _model.Refusal();
        _validate.IsEnabled = refusal == null;
        ToolTip.SetTip(_validate, refusal);
        _message.Text = refusal ?? "";
        ToolTip.SetTip(_message, refusal);
    }

    private Control General()
    {
        // Applied as typed, not on a completed edit.
        var accent = new TextBox { Name = "SettingsAccent", Text = _model.Accent, Width = 100 };
        // The swatch shows the typed value rather than the one in effect.
        var swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(96, 128, 128, 128), 1),
            VerticalAlignment = VerticalAlignment.Center };
        accent.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the box; only a text change goes
            // further.
            if (e.Property != TextBox.TextProperty) return;
            _model.Accent = accent.Text ?? "";
            PaintSwatch();
            Refresh();
        };

        void PaintSwatch()
        {
            string typed = _model.Accent.Trim();
            // The value must pass IsHexColour as well as Color.TryParse, which also takes colour
            // names; anything else leaves the swatch transparent.
            swatch.Background = AppSettings.IsHexColour(typed) && Color.TryParse(typed, out var colour)
                ? new SolidColorBrush(colour, 1) : Brushes.Transparent;
        }

        PaintSwatch();

        var presets = new StackPanel { Name = "SettingsAccentPresets",
            Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (string hex in AccentPresets)
        {
            var button = new Button { Width = 18, Height = 18, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.Parse(hex), 1),
                Tag = hex };
            ToolTip.SetTip(button, hex);
            // Setting the text goes through the text handler above, so the model, swatch and
            // refusal update as for typing.
            button.Click += (_, _) => accent.Text = hex;
            presets.Children.Add(button);
        }

        var collapse = new CheckBox { Name = "SettingsCollapseStacks", IsChecked = _model.CollapseStacks,
            Content = _strings["Settings.CollapseStacks"] };
        // A null, indeterminate check counts as off.
        collapse.IsCheckedChanged += (_, _) => _model.CollapseStacks = collapse.IsChecked ?? false;

        var console = new CheckBox { Name = "SettingsShowConsole", IsChecked = _model.ShowConsole,
            Content = _strings["Settings.ShowConsole"] };
        console.IsCheckedChanged += (_, _) => _model.ShowConsole = console.IsChecked ?? false;

        // Each native name is title-cased, so "français" shows as "Français".
        var language = new ComboBox { Name = "SettingsLanguage",
            ItemsSource = new[] { "" }.Concat(AppSettings.Languages).ToArray(),
            SelectedItem = _model.Language, Width = 180,
            // Each language is shown by its own native name; the empty entry is the system's.
            ItemTemplate = new FuncDataTemplate<string>((value, _) => new TextBlock { Text = value == ""
                ? _strings["Settings.LanguageSystem"]
                : new Func<string>(() => { var info = CultureInfo.GetCultureInfo(value); return info.TextInfo.ToTitleCase(info.NativeName); })() }) };
        // No selection is stored as "", the system language.
        language.SelectionChanged += (_, _) => _model.Language = language.SelectedItem as string ?? "";

        var stackRadius = new NumericUpDown
        {
            Name = "SettingsStackRadius", Value = _model.StackRadius, Minimum = 0, Maximum = 100,
            Increment = 0.5m, FormatString = "0.0", Width = 130, HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The value is null when the box is emptied and is passed on as it is; Refresh then
        // decides whether Validate is refused.
        stackRadius.ValueChanged += (_, e) => { _model.StackRadius = e.NewValue; Refresh(); };

        return new StackPanel
        {
            Margin = new Thickness(16, 12), Spacing = 16, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Field("Settings.Accent",
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { accent, swatch, presets } },
                    "Settings.AccentHint"),
                Field("Settings.Stacks", collapse, "Settings.CollapseStacksHint"),
                Field("Settings.StackRadius", stackRadius, "Settings.StackRadiusHint"),
                Field("Settings.Console", console, "Settings.ConsoleHint"),
                Field("Settings.Language", language, "Settings.LanguageHint"),
                Hint(_strings.Format("Settings.InFile", _path ?? AppSettings.DefaultPath)),
            },
        };
    }

    private Control Editing()
    {
        var interval = new NumericUpDown
        {
            Name = "SettingsFreehandInterval", Value = _model.FreehandInterval,
            Minimum = 0, Maximum = 1000, Increment = 1, FormatString = "0", Width = 130,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        interval.ValueChanged += (_, e) => { _model.FreehandInterval = e.NewValue; Refresh(); };

        // The fade distances, in metres.
        NumericUpDown Metres(string name, decimal? value, decimal min, decimal max, decimal step, Action<decimal?> set)
        {
            var control = new NumericUpDown
            {
                Name = name, Value = value, Minimum = min, Maximum = max, Increment = step,
                FormatString = "0", Width = 130,
            };
            control.ValueChanged += (_, e) => { set(e.NewValue); Refresh(); };
            return control;
        }

        // Near steps by 50 and far by 100, both within 0 to 100 000 m.
        var near = Metres("SettingsFadeNear", _model.FadeNear, 0, 100_000, 50, value => _model.FadeNear = value);
        var far = Metres("SettingsFadeFar", _model.FadeFar, 0, 100_000, 100, value => _model.FadeFar = value);

        return new StackPanel
        {
            Margin = new Thickness(16, 12), Spacing = 16, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Field("Settings.FreehandInterval", interval, "Settings.FreehandIntervalHint"),
                Field("Settings.Fade",
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { near, far } },
                    "Settings.FadeHint"),
            },
        };
    }

    private Control Routing()
    {
        string[] servers = [_strings["Settings.RoutingPublic"], _strings["Settings.RoutingOwn"], _strings["Settings.RoutingOff"]];
        // The public address shows as an empty box; only some other non-empty address counts as
        // the user's own server.
        string typed = _model.RoutingServer is { Length: > 0 } current && current != "https://brouter.de/brouter"
            ? current : "";

        var address = new TextBox { Name = "SettingsRoutingAddress", Text = typed,
            Watermark = "http://nas:17777/brouter" };

        // Index 0 is the public server, 1 an own server, 2 off: "" gives 2, the public address 0,
        // any other address 1.
        var server = new ComboBox { Name = "SettingsRoutingServer", ItemsSource = servers,
            SelectedIndex = _model.RoutingServer.Length == 0 ? 2
                : typed.Length > 0 ? 1 : 0, Width = 180 };

        // Writes the model from the combo alone: Own with an empty box stores "", the same as Off,
        // so a page built from that value selects Off.
        void Relocate()
        {
            address.IsVisible = server.SelectedIndex == 1;
            _model.RoutingServer = server.SelectedIndex switch
            {
                0 => "https://brouter.de/brouter",
                1 => address.Text ?? "",
                _ => "",
            };
            Refresh();
        }

        server.SelectionChanged += (_, _) => Relocate();
        address.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Relocate(); };
        // Set directly rather than through Relocate, so building the page writes nothing to the
        // model.
        address.IsVisible = server.SelectedIndex == 1;

        var profile = new ComboBox { Name = "SettingsRoutingProfile",
            ItemsSource = BRouter.Profiles, IsEditable = true, Text = _model.RoutingProfile, Width = 180 };
        profile.PropertyChanged += (_, e) =>
        {
            // Text carries both a listed profile picked and a name typed freely.
            if (e.Property != ComboBox.TextProperty) return;
            _model.RoutingProfile = profile.Text ?? "";
            Refresh();
        };

        var snap = new NumericUpDown
        {
            Name = "SettingsSnapDistance", Value = _model.SnapDistance, Minimum = 0, Maximum = 500,
            Increment = 5, FormatString = "0", Width = 130, HorizontalAlignment = HorizontalAlignment.Left,
        };
        snap.ValueChanged += (_, e) => { _model.SnapDistance = e.NewValue; Refresh(); };

        return new StackPanel
        {
            Margin = new Thickness(16, 12), Spacing = 16, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Field("Settings.RoutingServer",
                    new StackPanel { Spacing = 8, Children = { server, address } },
                    "Settings.RoutingServerHint"),
                Field("Settings.RoutingProfile", profile, "Settings.RoutingProfileHint"),
                Field("Settings.SnapDistance", snap, "Settings.SnapDistanceHint"),
            },
        };
    }

    /// <summary>Where the device's files arrive, typed or chosen as a folder.</summary>
    private Control Devices()
    {
        var inbox = new TextBox { Name = "SettingsInbox", Text = _model.DeviceInbox, Watermark = "inbox", Width = 360 };
        inbox.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) _model.DeviceInbox = inbox.Text ?? ""; };
        var choose = new Button { Name = "SettingsInboxChoose", Content = _strings["Settings.InboxChoose"] };
        choose.Click += async (_, _) =>
        {
            var chosen = await PickFolder();
            // A cancelled pick, or a folder without a local path, changes nothing.
            if (chosen == null) return;
            // The box is set from the model after PickInbox, not from the chosen path, and that
            // change passes back through the text handler above.
            _model.PickInbox(chosen);
            inbox.Text = _model.DeviceInbox;
        };

        return new StackPanel
        {
            Margin = new Thickness(16, 12), Spacing = 16, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Field("Settings.Inbox",
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { inbox, choose } },
                    "Settings.InboxHint"),
            },
        };
    }

    private Control Updates()
    {
        // Any channel other than beta or dev is shown as main.
        var channel = new TextBlock
        {
            Name = "SettingsUpdateChannel",
            Text = _strings[Product.Channel switch
            {
                "beta" => "Settings.Channel.beta",
                "dev" => "Settings.Channel.dev",
                _ => "Settings.Channel.main",
            }],
            VerticalAlignment = VerticalAlignment.Center,
        };

        var check = new Button { Name = "SettingsCheckForUpdates",
            Content = _strings["Settings.CheckForUpdates"] };
        check.Click += (_, _) => CheckForUpdates?.Invoke();

        _updateResult = new TextBlock { Name = "SettingsUpdateResult", Classes = { "dim" },
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // Hidden until there is something to do with the result.
        _updateAction = new Button { Name = "SettingsUpdateAction", IsVisible = false };
        // Runs whatever ShowUpdate last stored; nothing when it was given no action.
        _updateAction.Click += (_, _) => (_updateAction.Tag as Action)?.Invoke();

        return new StackPanel
        {
            Margin = new Thickness(16, 12), Spacing = 16, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Field("Settings.UpdateChannel",
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { channel, check } },
                    "Settings.UpdatesHint"),
                // A row of its own rather than packed beside the button.
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { _updateAction, _updateResult } },
            },
        };
    }

    /// <summary>
    /// label and hint are string keys looked up here; Hint itself takes text already translated.
    /// </summary>
    private Control Field(string label, Control control, string hint) => new StackPanel
    {
        Spacing = 4,
        Children = { new TextBlock { Text = _strings[label] }, control, Hint(_strings[hint]) },
    };

    private static TextBlock Hint(string text) => new()
    {
        Classes = { "dim" }, Text = text, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A button with a symbol for its whole label, so a row of them costs a line
    /// of width rather than five words' worth - and the tooltip, being the translated
    /// string rather than the glyph, keeps it meaning something to a non-sighted user.</summary>
    private Button Icon(string glyph, string tip)
    {
        // The tip key is kept in Tag so Sync can bring back the translated tooltip after a
        // refusal.
        var button = new Button { Classes = { "icon" }, Content = glyph, Tag = tip,
            Margin = new Thickness(1, 0) };
        ToolTip.SetTip(button, _strings[tip]);
        return button;
    }

    /// <summary>Lets the user pick files of the given types; only those with a local path
    /// are returned.</summary>
    private async Task<IEnumerable<string>> PickFiles(IReadOnlyList<FilePickerFileType> types)
    {
        // Off the visual tree there is no storage provider to ask, and nothing is picked.
        if (TopLevel.GetTopLevel(this) is not { } top) return [];
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            FileTypeFilter = types,
        });
        // Picked files without a local path are dropped.
        return picked.Select(f => f.TryGetLocalPath()).OfType<string>();
    }

    /// <summary>Lets the user pick one folder, returning its local path.</summary>
    private async Task<string?> PickFolder()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
        });
        // Null when cancelled or when the folder has no local path.
        return picked.Count == 1 ? picked[0].TryGetLocalPath() : null;
    }

    /// <summary>The Maps tab: the zoom speed and the list of local map files and folders.</summary>
    private Control Maps()
    {
        var zoomSpeed = new NumericUpDown
        {
            Name = "SettingsZoomSpeed", Value = _model.ZoomSpeed, Minimum = 0, Maximum = 10,
            Increment = 0.05m, FormatString = "0.00", Width = 130,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        zoomSpeed.ValueChanged += (_, e) => { _model.ZoomSpeed = e.NewValue; Refresh(); };

        var top = new StackPanel
        {
            Margin = new Thickness(16, 12, 16, 0), Spacing = 16, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { Field("Settings.ZoomSpeed", zoomSpeed, "Settings.ZoomSpeedHint") },
        };
        DockPanel.SetDock(top, Dock.Top);

        // A DockPanel, not a Grid: Dock is only honoured by a DockPanel.
        return new DockPanel
        {
            Children =
            {
                top,
                Sources(_model.MapSources, "Settings.MapsHint", "SettingsMaps", folders: true,
                    [new FilePickerFileType(_strings["Settings.MapFiles"])
                        { Patterns = ["*.mbtiles"] }],
                    title: "Settings.LocalMaps"),
            },
        };
    }

    /// <summary>The Elevation tab: the online option and the list of elevation files.</summary>
    private Control Elevation()
    {
        // Its own checkbox rather than a DEM entry.
        var online = new CheckBox { Name = "SettingsOnlineElevation", IsChecked = _model.OnlineElevation,
            Content = _strings["Settings.OnlineElevation"],
            Margin = new Thickness(16, 0, 16, 12) };
        online.IsCheckedChanged += (_, _) => _model.OnlineElevation = online.IsChecked ?? false;
        ToolTip.SetTip(online, _strings["Settings.OnlineElevationHint"]);
        // Docked bottom as the first child, so the source list, added last, fills the space above.
        DockPanel.SetDock(online, Dock.Bottom);

        return new DockPanel
        {
            Children =
            {
                online,
                Sources(_model.DemSources, "Settings.DemsHint", "SettingsDems", folders: false,
                    [new FilePickerFileType(_strings["Settings.DemFiles"])
                        { Patterns = ["*.vrt", "*.hgt"] },
                    new FilePickerFileType(_strings["Settings.AllFiles"]) { Patterns = ["*"] }]),
            },
        };
    }

    /// <summary>A source list's controls, shared by the Maps and Elevation tabs.</summary>
    private Control Sources(System.Collections.ObjectModel.ObservableCollection<string> list,
        string hint, string name, bool folders, IReadOnlyList<FilePickerFileType> types,
        string? title = null)
    {
        // Each row's children come from SourceRow.Children, so folders show their files beneath
        // them.
        var tree = new TreeView { Name = name, ItemTemplate = new FuncTreeDataTemplate<SourceRow>(
            static (row, _) => Row(row), static row => row.Children) };
        // Every configured entry arrives expanded: one click to the file is the whole
        // point of adding it, and a closed branch hides how many files are behind it.
        tree.ContainerPrepared += static (_, e) =>
        { if (e.Container is TreeViewItem item) item.IsExpanded = true; };
        var empty = new TextBlock { Classes = { "dim" }, Text = _strings["Settings.NoneDeclared"],
            Margin = new Thickness(8, 4) };

        // A symbol each, so the buttons do not each cost a share of the panel's width.
        var add = Icon("\uE710", "Settings.AddFiles");
        var addFolder = Icon("\uE8F4", "Settings.AddFolder");
        var remove = Icon("\uE738", "Settings.Remove");
        var up = Icon("\uE74A", "Settings.Up");
        var down = Icon("\uE74B", "Settings.Down");

        async Task PickMore()
        {
            // Add is called once per path; Load runs even when nothing was picked.
            foreach (string picked in await PickFiles(types)) SettingsViewModel.Add(list, picked);
            Load();
        }
        async Task PickFolderMore()
        { if (await PickFolder() is { } picked) SettingsViewModel.Add(list, picked); Load(); }

        void Remove()
        {
            // Only declared rows are entries of the list; anything else selected is left alone.
            if (Selected() is { Declared: true } row) list.Remove(row.Path);
            Load();
        }

        void Shift(int by)
        {
            if (Selected() is not { Declared: true } row) return;
            SettingsViewModel.Move(list, row.Path, by);
            // The moved entry stays selected, so repeated clicks keep moving the same one.
            Load(keep: row.Path);
        }

        // The row selected, or null where it is not one this tab may act on.
        SourceRow? Selected() => tree.SelectedItem as SourceRow is { Declared: true } row ? row : null;

        // Buttons enabled only where their action would mean something - and, where they
        // cannot be, saying so in a tooltip rather than waiting for the click to be refused.
        void Sync()
        {
            foreach (var button in new[] { remove, up, down })
            {
                button.IsEnabled = Selected() != null;
                // Tag always holds the tip key Icon stored, so the cast holds.
                ToolTip.SetTip(button, button.IsEnabled
                    ? _strings[(string)button.Tag!]
                    : _strings["Refusal.NoSourcePicked"]);
            }
        }

        // A read of the list, rebuilt rather than patched.
        void Load(string? keep = null)
        {
            // Rows are rebuilt as new objects, so the selection is found again by path.
            var built = _model.Rows(list);
            tree.ItemsSource = built;
            tree.SelectedItem = built.FirstOrDefault(r => r.Path == keep);
            // Keyed to the list itself, not to the rows built from it.
            empty.IsVisible = list.Count == 0;
            Sync();
        }

        add.Click += async (_, _) => await PickMore();
        addFolder.Click += async (_, _) => await PickFolderMore();
        remove.Click += (_, _) => Remove();
        up.Click += (_, _) => Shift(-1);
        down.Click += (_, _) => Shift(1);
        tree.SelectionChanged += (_, _) => Sync();
        Load();

        // Add folder only where the list takes folders.
        var adding = new StackPanel { Orientation = Orientation.Horizontal,
            Children = { add } };
        if (folders) adding.Children.Add(addFolder);
        adding.Children.Add(remove);
        adding.Children.Add(up);
        adding.Children.Add(down);

        // The description above the list rather than in a column beside it.
        var body = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 6),
            Children = { Hint(_strings[hint]), adding } };
        // The title, where there is one, heads the description.
        if (title != null) body.Children.Insert(0,
            new TextBlock { Name = name + "Title", Text = _strings[title] });
        DockPanel.SetDock(body, Dock.Top);

        // The Panel stacks the tree and the notice in one cell, so the notice shows inside the
        // frame over the empty tree.
        var frame = new Border { BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(96, 128, 128, 128), 1), Child = new Panel { Children = { tree, empty } } };

        // The frame, as the last child, takes the height the description leaves.
        return new DockPanel
        {
            Margin = new Thickness(16, 12),
            Children = { body, frame },
        };
    }

    /// <summary>One row - a folder or a file, with its icon and its detail beside it.</summary>
    private static Control Row(SourceRow row) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 6,
        Children =
        {
            new TextBlock { Classes = { "rowIcon" }, Text = row.Glyph },
            new TextBlock { Text = row.Name },
            new TextBlock { Classes = { "dim" }, Text = row.Detail },
        },
    };
}
