using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GpxTool.Shell.Controls;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

// In-app Console
// Log view listing the logged lines, with a context menu of commands; it can
// be shown or hidden. Logged lines can be selected and are then handed on as picked.
public partial class ConsoleView: UserControl
{
    /// <summary>
    /// With no record bound yet, Lines returns an empty collection rather than null.
    /// </summary>
    public IReadOnlyList<string> Lines => Record?.Lines ?? new ObservableCollection<string>();

    public ConsoleRecord? Record { get; private set; }

    public ConsoleView()
    {
        InitializeComponent();
    }

    // Keep binds the log shown by a console panel, tracks its visibility as a tab of
    // the dock, and fills in the line list and its context menu.
    public void Keep(ConsoleRecord record, ShellViewModel shell)
    {
        // Applies the current visibility at once, because the handler below only reacts to later
        // changes.
        Shown(shell.ShowsConsole);
        shell.PropertyChanged += delegate(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellViewModel.ShowsConsole))
                Shown(shell.ShowsConsole);
        };

        Record = record;
        Console.ItemsSource = record.Lines;

        var header = CommandMenu.Head();
        Console.ContextMenu = CommandMenu.For(Console, header, record.Commands, delegate
        {
            header.Header = shell.PanelConsole;
            record.Refresh();
        });

        // Lines selected in the list are handed on through the Picked property.
        Console.SelectionChanged += delegate
        {
            // Indexes at or beyond the current line count are skipped, so Picked only ever holds
            // lines that still exist.
            record.Picked = new ReadOnlyCollection<string>(Console.Selection.SelectedIndexes.Where(i => i < record.Lines.Count).Select(i => record.Lines[i]).ToList());
        };
    }

    // A console shows as a tab of the dock; hiding it hides the tab, and hiding the
    // one that is selected moves the selection back to the first tab.
    private void Shown(bool shown)
    {
        // Visibility only changes when the view sits in a TabItem inside a TabControl; anywhere
        // else this does nothing.
        if (Parent is TabItem tab && tab.Parent is TabControl tabs)
        {
            tab.IsVisible = shown;
            if (!shown && tabs.SelectedItem == tab)
                tabs.SelectedIndex = 0;
        }
    }

    // Copy the log text to the clipboard.
    public void Copy(string text)
    {
        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);
    }

    // Append a line to the log and scroll it into view.
    public void Log(string line)
    {
        if (Record is var record and not null)
        {
            record.Log(line);
            // Scrolls to the log's last line after the record has logged the new one.
            Console.ScrollIntoView(record.Lines[^1]);
        }
    }
}
