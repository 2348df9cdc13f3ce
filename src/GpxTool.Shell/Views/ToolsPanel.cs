/*
 * Rebuilds the panel's children from scratch whenever the shell reports a change to one of five
 * properties. It picks one of three layouts in priority order: an elevation preview awaiting
 * approval, a cancellable download, or the chip row. Bind must be called before anything appears,
 * because Refresh draws nothing until it holds both the shell and the commands. Buttons only
 * forward clicks to the elevation commands or to the supplied stop action, and the panel keeps no
 * state beyond its content stack and those two references.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using GpxTool.Core;
using GpxTool.Providers.Elevation;
using GpxTool.Providers.Routing;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

// The tool chips — heading above, chips wrapped, and while something is
// analysing the chips give way to that something's line and stop. Refusals
// travel as tooltips on the disabled chips.
public sealed class ToolsPanel : Border
{
	private readonly StackPanel _content = new() { Spacing = 4 };
	private ShellViewModel? _shell;
	private ShellCommands? _commands;

	public ToolsPanel()
	{
		Classes.Add("tools");
		Padding = new(10, 6, 10, 8);
		Child = _content;
	}

	public void Bind(ShellViewModel shell, ShellCommands commands)
	{
		_shell = shell;
		_commands = commands;
		shell.PropertyChanged += (_, e) =>
		{
			// Changes to other properties are ignored, and a change to any of these five redraws
			// every child rather than patching the existing ones.
			if (e.PropertyName is nameof(ShellViewModel.Resolving) or nameof(ShellViewModel.Solo)
				or nameof(ShellViewModel.Settings) or nameof(ShellViewModel.Accent)
				or nameof(ShellViewModel.FetchingElevation)) Refresh();
		};
		Refresh();
	}

	public void Refresh()
	{
		// Clearing first means each path starts from an empty stack, so an early return leaves
		// exactly one layout, or nothing at all when unbound.
		_content.Children.Clear();
		if (_shell is null || _commands is null) return;
		if (_shell.Resolving is { } preview) { Resolving(preview); return; }
		// A fetch without a cancel action does not take over the panel; it falls through to the
		// chips, which show its line beneath the heading instead.
		if (_shell.FetchingElevation is { } fetch && fetch.Cancel is { } stop)
		{
			Downloading(fetch.Line, stop);
			return;
		}
		Chips();
	}

	private void Chips()
	{
		var s = _shell!.Strings;
		_content.Children.Add(Dim(s.Format("Tools.Heading", _commands!.Elevation.Subject().Label)));
		if (_shell.FetchingElevation is { } fetch) _content.Children.Add(Line(fetch.Line));

		var chips = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
		chips.Children.Add(Chip("ToolResolveElevation", s["Tool.ResolveElevation"],
			_commands!.Elevation.ResolveRefusal(), () => _commands!.Elevation.ResolveElevation()));
		_content.Children.Add(chips);
	}

	private void Downloading(string line, Action stop)
	{
		_content.Children.Add(Line(line));
		var cancel = new Button { Name = "ResolveDownloadCancel", Content = _shell!.Strings["Resolve.Cancel"] };
		cancel.Click += (_, _) => stop();
		_content.Children.Add(cancel);
	}

	private void Resolving(ElevationPreview preview)
	{
		var s = _shell!.Strings;
		_content.Children.Add(new TextBlock { Text = s["Resolve.Title"], FontWeight = FontWeight.SemiBold });

		foreach (var (track, change) in preview.Changes)
		{
			_content.Children.Add(Line(s.Format("Resolve.Track", track.Name,
				Metres(change.Before.Ascent), Metres(change.After.Ascent),
				Metres(change.Before.Descent), Metres(change.After.Descent))));
		}
		// The totals are summed over every track in the preview; for example, two tracks resolving
		// 40 and 60 points report 100 resolved.
		_content.Children.Add(Line(s.Format("Resolve.Counts",
			preview.Changes.Sum(c => c.Change.Resolved), preview.Changes.Sum(c => c.Change.Unresolved))));

		if (preview.Credit) _content.Children.Add(Dim(s["Resolve.Credit"]));

		var apply = new Button { Name = "ResolveApply", Content = s["Resolve.Apply"] };
		var cancel = new Button { Name = "ResolveCancel", Content = s["Resolve.Cancel"] };
		apply.Click += (_, _) => _commands!.Elevation.ApplyResolving();
		cancel.Click += (_, _) => _commands!.Elevation.CancelResolving();
		_content.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
			Spacing = 6, Children = { apply, cancel } });
	}

	private static Button Chip(string name, string label, string? refusal, Action run)
	{
		// A null refusal enables the chip, and any other value disables it and becomes its
		// tooltip, which stays visible while it is disabled.
		var chip = new Button { Name = name, Content = label, IsEnabled = refusal is null };
		chip.Classes.Add("chip");
		ToolTip.SetTip(chip, refusal);
		ToolTip.SetShowOnDisabled(chip, true);
		chip.Click += (_, _) => run();
		return chip;
	}

	private static TextBlock Line(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

	private static TextBlock Dim(string text)
	{
		var line = Line(text);
		line.Classes.Add("dim");
		return line;
	}

	// The figures, locale-formatted.
	private static string Metres(double metres) => metres.ToString("F0");
}
