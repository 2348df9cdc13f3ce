using Avalonia.Controls;
using GpxTool.Shell.ViewModels;
using System.Collections.Generic;

namespace GpxTool.Shell.Views;

/// <summary>The inspection window's repair-bar content — the problem of
/// the first repair and a button for each repair, or — when there is no
/// repair — nothing at all, so the strip just isn't there.  Moving over a
/// button previews its repair; leaving clears that preview; choosing one
/// runs it.</summary>
public sealed class RepairInspector : StackPanel
{
    private ShellViewModel _shell;

    public RepairInspector()
    {
        Spacing = 3;
        Margin = new Avalonia.Thickness(10, 8, 10, 4);
        IsVisible = false;
    }

    public void Bind(ShellViewModel shell)
    {
        _shell = shell;
    }

    public void Show(IReadOnlyList<Repair> repairs)
    {
        Children.Clear();
        // Until Bind is called, Show only empties the panel and leaves visibility as it was.
        if (_shell == null)
            return;
        IsVisible = repairs.Count > 0;
        if (repairs.Count == 0)
            return;
        // The problem text comes only from the first repair.
        Children.Add(new TextBlock
        {
            Text = repairs[0].Variant.Problem,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        foreach (Repair repair in repairs)
        {
            Button button = new Button
            {
                Content = repair.Label,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            };
            ToolTip.SetTip(button, repair.Tip);
            // Each handler captures its own foreach repair.
            button.PointerEntered += (_, _) => _shell.Previewing = repair;
            button.PointerExited += (_, _) =>
            {
                // Clear only if this repair is still the preview, since the pointer may already
                // have entered another button and set its own.
                if (_shell.Previewing == repair)
                    _shell.Previewing = null;
            };
            button.Click += (_, _) => repair.Run();
            Children.Add(button);
        }
    }
}
