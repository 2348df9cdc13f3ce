using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GpxTool.Settings;
using System;

namespace GpxTool.Shell.Views;

/// Whether the edit modifier picked in the settings is held right now. A key event for the modifier key itself is read as a hold of its own: down
/// starts it, up ends it. Any other key, or a pointer's report of the platform's modifiers, reads the held modifiers instead. `In` is the test on its
/// own, keeping no state.
internal sealed class ModifierKey(Func<EditModifier> which)
{
    public bool Held { get; private set; }

    public bool In(KeyModifiers keys)
    {
        return which() switch
        {
            EditModifier.Alt => keys.HasFlag(KeyModifiers.Alt),
            EditModifier.Shift => keys.HasFlag(KeyModifiers.Shift),
            _ => keys.HasFlag(KeyModifiers.Control),
        };
    }

    public void Listen(TopLevel? top, Action changed)
    {
        // Tunnel with handledEventsToo sees the key before any focused control can mark it handled
        // and hide the change.
        top?.AddHandler(InputElement.KeyDownEvent, (_, e) => { if (From(e, down: true)) changed(); }, RoutingStrategies.Tunnel, handledEventsToo: true);
        top?.AddHandler(InputElement.KeyUpEvent, (_, e) => { if (From(e, down: false)) changed(); }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public bool From(KeyModifiers keys)
    {
        return Set(In(keys));
    }

    public bool From(KeyEventArgs e, bool down)
    {
        // For the modifier key itself, the up or down direction decides, since that event's own
        // KeyModifiers may not yet show the change.
        return Set(which() switch
        {
#pragma warning disable IDE0072
            EditModifier.Alt => e.Key is Key.LeftAlt or Key.RightAlt,
            EditModifier.Shift => e.Key is Key.LeftShift or Key.RightShift,
            _ => e.Key is Key.LeftCtrl or Key.RightCtrl,
#pragma warning restore IDE0072
        } ? down : In(e.KeyModifiers));
    }

    private bool Set(bool held)
    {
        // Only a real change reports true, so repeated key-downs of a held key do not call changed
        // again.
        if (held == Held)
            return false;
        Held = held;
        return true;
    }
}
