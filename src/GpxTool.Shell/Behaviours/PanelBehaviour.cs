using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace GpxTool.Shell.Behaviours;

/// <summary>
/// An attached behaviour for panels: a press inside the panel moves the keyboard focus
/// to the named control, unless the press lands in a text box.
/// </summary>
public static class PanelBehaviour
{
    public static readonly AttachedProperty<Control?> FocusOnPressProperty =
        AvaloniaProperty.RegisterAttached<Control, Control?>("FocusOnPress", typeof(PanelBehaviour));

    public static Control? GetFocusOnPress(Control panel) => panel.GetValue(FocusOnPressProperty);
    public static void SetFocusOnPress(Control panel, Control? value) => panel.SetValue(FocusOnPressProperty, value);

    static PanelBehaviour()
    {
        // Handled on the tunnel, so the press is seen before the controls inside the
        // panel handle it; the handler is added when the property is first set.
        FocusOnPressProperty.Changed.AddClassHandler<Control, Control?>((panel, e) =>
        {
            // Only a change from no target to a target adds the handler, so swapping one target
            // for another adds no second handler. Clearing the property leaves the handler in
            // place.
            if (e.OldValue.Value == null && e.NewValue.Value != null)
                panel.AddHandler(InputElement.PointerPressedEvent, Pressed, RoutingStrategies.Tunnel);
        });
    }

    private static void Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses in a text box keep their own focus.
        if (e.Source is Visual visual && visual.GetSelfAndVisualAncestors().OfType<TextBox>().Any())
            return;

        // The target is read at press time, so a later change applies without re-adding the
        // handler. A null target ignores the press.
        if (sender is Control panel && GetFocusOnPress(panel) is { } target)
            target.Focus(NavigationMethod.Pointer);
    }
}
