namespace GpxTool.Shell.ViewModels;

/// <summary>What the map's cursor says the next press does, as <see cref="MapCursorRule"/> decides
/// it and <c>MapCursors</c> draws it: nothing special, draw, move, remove, pick a track, or a point
/// that cannot move.</summary>
public enum MapCursorKind
{
    /// <summary>
    /// Arrow is the enum's zero value, so an unset field reads as no special cursor.
    /// </summary>
    Arrow,
    Pen,
    Move,
    Remove,
    Hand,
    Pinned,
}
