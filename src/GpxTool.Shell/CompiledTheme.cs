using Avalonia.Styling;

namespace GpxTool.Shell;

/// <summary>
/// The theme - its brushes for both variants, its icons, its styles - written in code
/// (<see cref="ShellTheme"/>). Nothing loads code the way it loads a <c>.axaml</c>, so this is the piece
/// <c>Styles.axaml</c> names to bring it in.
/// </summary>
public sealed class CompiledTheme : Styles
{
    /// <summary>
    /// Populate is handed null in place of its first argument and fills this Styles.
    /// </summary>
    public CompiledTheme() => ShellTheme.Populate(null!, this);
}
