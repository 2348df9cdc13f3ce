using Avalonia.Input;

namespace GpxTool.Shell.ViewModels;

// What the cursor wants to look like, wherever it is. Decided
// from the mode, the selection and the cursor's own position
// — and from nothing else.
public static class MapCursorRule
{
    public static MapCursorKind For(bool solo, bool onPoint, bool onTrack, bool onSoloTrack, bool rightHeld, bool onWaypoint = false, bool pinned = false, bool onCaret = false, bool modifier = false)
    {
        // Outside solo mode, a held right button, the modifier and the caret change nothing.
        if (!solo)
            return onWaypoint ? MapCursorKind.Move : onTrack ? MapCursorKind.Hand : MapCursorKind.Arrow;

        if (rightHeld)
            return MapCursorKind.Remove;

        // A point on the solo track can be grabbed only with the modifier held or the caret on it.
        if (onPoint && onSoloTrack && (modifier || onCaret))
            return pinned ? MapCursorKind.Pinned : MapCursorKind.Move;

        return modifier && !onSoloTrack ? MapCursorKind.Arrow : MapCursorKind.Pen;
    }
}
