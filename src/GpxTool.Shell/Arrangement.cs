using Avalonia.Controls;

namespace GpxTool.Shell;

/// <summary>
/// Named access to the rows and columns of the main layout grids.
/// </summary>
static class Arrangement
{
    public static ColumnDefinition LeftColumn(Grid columns) => columns.ColumnDefinitions[0];
    /// <summary>
    /// Fixed indices: the columns grid needs at least five definitions and the centre grid three,
    /// or indexing throws.
    /// </summary>
    public static ColumnDefinition RightColumn(Grid columns) => columns.ColumnDefinitions[4];
    public static RowDefinition WorkspaceRow(Grid leftRows) => leftRows.RowDefinitions[0];
    public static RowDefinition ConsoleRow(Grid centreRows) => centreRows.RowDefinitions[2];
}
