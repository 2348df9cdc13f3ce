using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GpxTool.Shell.ViewModels;

#region Types

/// <summary>One command, in the Library and in the menus: its
/// command and, when it would refuse, the reason why.</summary>
public sealed partial class CommandItem : ObservableObject
{
    /// <summary>
    /// Built on first use. The lambda reads Refusal each time it is asked, so the command never
    /// holds a stale value.
    /// </summary>
    private IRelayCommand? command;

    /// <summary>The command's key.</summary>
    public required string Id { get; init; }

    /// <summary>What the command does: the Library and the menu
    /// build it from the captured kit.</summary>
    public required Action Run { get; init; }

    /// <summary>The command the Library and the menu carry: fires
    /// <see cref="Run"/>, and is disabled while there is a
    /// <see cref="Refusal"/>.</summary>
    public IRelayCommand Command => this.command ??= new RelayCommand(
        Run,
        () => Refusal is null);

    /// <summary>What the item's tooltip names: the reason when the
    /// command would refuse, otherwise the header of an item drawn as a glyph;
    /// a labelled item needs no tooltip repeating its label.</summary>
    public string? Tip => Refusal
        ?? (Glyph is null ? null : Header);

    /// <summary>The reason the Library's Apply (and a menu row's item) would
    /// give, or null for one that works: the greyed row carries the tooltip,
    /// so nobody types a track name only to be refused.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tip))]
    public partial string? Refusal { get; set; }

    /// <summary>
    /// Without this, a bound control would keep the enabled state it had before the refusal
    /// changed. This line also builds the command if it does not exist yet.
    /// </summary>
    partial void OnRefusalChanged(string? value) => Command.NotifyCanExecuteChanged();

    /// <summary>Whether the item is shown.</summary>
    [ObservableProperty]
    public partial bool Shown { get; set; } = true;

    /// <summary>The item's label; where the item is drawn as a glyph it is
    /// the tooltip instead.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tip))]
    public partial string Header { get; set; } = "";

    /// <summary>The item's icon, drawn in place of its header; null for an
    /// item drawn as text.</summary>
    public string? Glyph { get; init; }

    /// <summary>Whether the item opens a new group, set apart from the one
    /// before it.</summary>
    public bool StartsGroup { get; init; }

    #endregion
}
