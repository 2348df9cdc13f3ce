using Avalonia.Controls;
using Avalonia.Input;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

// A map marker, edited here: its file, its icon from a short named list, its
// words. It waits for a selection and fills; with none it hides. Every click on
// the icon or file box is accompanied by a selection change, so that is the
// moment each is acted on; the name commits on Enter and on losing focus
// (Escape puts it back); the note on losing focus.
public sealed class WaypointInspector : StackPanel
{
	private ShellViewModel? _shell;
	private WaypointsViewModel? _waypoints;

	// Which marker the fields stand for. The markers raise nothing of their own
	// to say a name or a position changed — only "a file changed" — so the panel
	// re-reads the file it holds.
	private WaypointRow? _row;
	/// <summary>
	/// True while Fill writes the controls, so the selection and focus handlers that this raises do
	/// not write back to the marker.
	/// </summary>
	private bool _filling;

	// The name last handed over, so that leaving the box again with the same
	// text does not rename twice. Set by KeepName, cleared by Fill.
	private string? _handed;

	private readonly ComboBox _file = new() { Name = "WaypointFile", MinWidth = 160,
		DisplayMemberBinding = new Avalonia.Data.Binding(nameof(OpenWaypoints.Name)) };
	private readonly ComboBox _icon = new() { Name = "WaypointIcon", MinWidth = 160 };
	private readonly TextBox _name = new() { Name = "WaypointName" };
	private readonly TextBox _note = new() { Name = "WaypointNote", AcceptsReturn = true, MinHeight = 48 };

	public WaypointInspector()
	{
		Spacing = 3;
		Margin = new(10, 8, 10, 4);
		IsVisible = false;
	}

	public void Bind(ShellViewModel shell, WaypointsViewModel waypoints)
	{
		_waypoints = waypoints;
		_shell = shell;
		_file.ItemsSource = shell.OpenWaypoints;
		// The box is disabled when only one file is open, and says why (the
		// tooltip itself is set in Fill).
		ToolTip.SetShowOnDisabled(_file, true);
		// The number of open files decides whether the file box is enabled, so opening or closing
		// a file refills the panel.
		shell.OpenWaypoints.CollectionChanged += (_, _) => Fill();

		_file.SelectionChanged += (_, _) =>
		{
			// Ignored while filling, with no marker, or with nothing selected. Picking the file
			// the marker is already in moves nothing.
			if (_filling || _row is not { } row || _file.SelectedItem is not OpenWaypoints to) return;
			if (to == row.File) return;
			waypoints.MoveToFile(row, to);
			Fill();
		};

		Children.Add(Label(shell, "Inspector.WaypointFile"));
		Children.Add(_file);
		Children.Add(Label(shell, "Inspector.WaypointIcon"));
		Children.Add(_icon);
		Children.Add(Label(shell, "Inspector.WaypointName"));
		Children.Add(_name);
		Children.Add(Label(shell, "Inspector.WaypointNote"));
		Children.Add(_note);

		shell.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName is nameof(ShellViewModel.SelectedWaypoint)) Show(shell.SelectedWaypoint);
		};

		// Enter (or leaving the box) commits the name; Escape puts it back.
		_name.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter) { KeepName(); e.Handled = true; }
			else if (e.Key == Key.Escape) { Fill(); e.Handled = true; }
		};
		_name.LostFocus += (_, _) => KeepName();
		_note.LostFocus += (_, _) =>
		{
			// Commits on every loss of focus, even when the note is unchanged. A null text is
			// stored as an empty note.
			if (!_filling && _row is { } now) waypoints.SetNote(now, _note.Text ?? "");
		};

		_icon.SelectionChanged += (_, _) =>
		{
			if (_filling || _row is not { } now || _icon.SelectedItem is not string choice) return;
			// Compared with the symbol as shown, so reselecting the displayed choice, as Fill
			// does, sets nothing.
			if (choice != WaypointsViewModel.ShownSymbol(now.Waypoint.Symbol))
				waypoints.SetSymbol(now, choice);
		};
	}

	// Hands the typed name over unless it is the marker's own or the one
	// already handed over.
	private void KeepName()
	{
		// Enter and the following loss of focus both land here. The _handed check stops the second
		// call from renaming again.
		if (_filling || _row is not { } row || (_name.Text == row.Name)
			|| (_name.Text == _handed)) return;
		_handed = _name.Text;
		_waypoints?.Rename(row, _name.Text ?? "");
	}

	// Which marker the panel shows; none hides it.
	private void Show(WaypointRow? row)
	{
		// Unhooks the old file first, so a marker no longer shown cannot refill the panel and
		// handlers do not pile up over repeated selections.
		if (_row is not null) _row.File.PropertyChanged -= FileChanged;
		_row = row;
		if (row is not null) row.File.PropertyChanged += FileChanged;
		Fill();
	}

	private void FileChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(OpenWaypoints.Waypoints)) Fill();
	}

	private void Fill()
	{
		// A row whose index is at or past the file's count has no marker left to show, so the
		// panel hides.
		if (_row is not { } row || row.Index >= row.File.Count) { IsVisible = false; return; }
		var w = row.Waypoint;
		_filling = true;
		// Cleared so that after a fill, the same name can be handed over again.
		_handed = null;
		_file.SelectedItem = row.File;
		// With one file or none open, there is nowhere to move the marker.
		_file.IsEnabled = (_shell?.OpenWaypoints.Count ?? 0) > 1;
		ToolTip.SetTip(_file, _file.IsEnabled ? null : _shell?.Strings["Refusal.OneWaypointFile"]);
		// The list is built for this marker's symbol before selecting, so the shown symbol is
		// among the items.
		_icon.ItemsSource = WaypointsViewModel.SymbolChoices(w.Symbol);
		_icon.SelectedItem = WaypointsViewModel.ShownSymbol(w.Symbol);
		_name.Text = w.Name ?? "";
		_note.Text = w.Note ?? "";
		_filling = false;
		IsVisible = true;
	}

	private static TextBlock Label(ShellViewModel shell, string key) => new()
	{
		Text = shell.Strings[key],
		Classes = { "dim" },
		Margin = new(0, 4, 0, 0),
	};
}
