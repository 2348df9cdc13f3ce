using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace GpxTool.Shell.Behaviours;

public static class RowRename
{
    // finds the row's name and editor by name in its visual tree, hides the
    // name while editing and shows it again once the edit has settled.
    public static void Start(Control row, string initial,
                             Action<string> keep, Control focusBack)
    {
        // Both parts are found by name in the row's template; if either is missing, the rename
        // never starts and the row stays as it was.
        var name   = row.GetVisualDescendants().OfType<Control>()
                        .FirstOrDefault(c => c.Name == "RowName");
        var editor = row.GetVisualDescendants().OfType<TextBox>()
                        .FirstOrDefault(c => c.Name == "RowEditor");
        if (name == null || editor == null) return;

        name.IsVisible = false;
        // Nothing extra is done on cancel; `done` shows the name again whether the edit was kept
        // or backed out.
        Edit(editor, initial, keep, () => { },
             focusBack, done: () => name.IsVisible = true);
    }

    // `done` runs whichever way it ended.
    public static void Edit(TextBox editor, string initial,
                            Action<string> keep, Action cancel,
                            Control focusBack, Action? done = null)
    {
        editor.Text      = initial;
        editor.IsVisible = true;
        editor.Focus();
        editor.SelectAll();

        // settles twice otherwise. Enter commits, then the focus move it
        // triggers leaves the editor too.
        var settled = false;
        EventHandler<RoutedEventArgs>? lost = null;
        EventHandler<KeyEventArgs>? keyDown = null;
        editor.LostFocus += lost = (_, _) => Settle(true);

        editor.KeyDown += keyDown = (_, e) =>
        {
            // Settle runs before the focus moves, so the LostFocus that the move raises finds the
            // edit already settled.
            if (e.Key == Key.Enter) { Settle(true); focusBack.Focus(); e.Handled = true; return; }
            if (e.Key == Key.Escape)
            {
                Settle(false); focusBack.Focus(); e.Handled = true; return;
            }
            if (e.Key != Key.Tab && !IsName(e.KeySymbol)) e.Handled = true;
        };

        void Settle(bool accept)
        {
            if (settled) return;
            settled = true;
            // The editor is used again by the next rename: these handlers go with this one.
            editor.LostFocus -= lost;
            editor.KeyDown -= keyDown;
            // A null Text is handed on as an empty string.
            if (accept) keep(editor.Text ?? ""); else cancel();
            editor.IsVisible = false;
            done?.Invoke();
        }
    }

    /// <summary>
    /// Null or empty symbols are false, as is any symbol whose first character is a control
    /// character.
    /// </summary>
    static bool IsName(string? symbol) => symbol is { Length: > 0 } && !char.IsControl(symbol[0]);
}
