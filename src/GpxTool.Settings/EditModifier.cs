namespace GpxTool.Settings;

/// <summary>The key held to edit on the map rather than pan it; a choice because Control is taken by some window managers.</summary>
public enum EditModifier
{
    Control,
    Alt,
    Shift,
}
