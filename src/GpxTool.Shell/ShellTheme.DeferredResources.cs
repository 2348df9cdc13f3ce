using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace GpxTool.Shell;

public partial class ShellTheme
{
    /// <summary>What the theme's deferred resources build: its brushes for the dark and the light
    /// variant, the target the zoom gutters draw, and the theme every command row of a menu takes.</summary>
    private static class DeferredResources
    {
        /// <summary>
        /// The value is read as 0xAARRGGBB, so the leading FF makes every brush here opaque;
        /// 0xFF1E1E1E, for example, is alpha 255 with red, green and blue each 0x1E.
        /// </summary>
        private static ImmutableSolidColorBrush Brush(uint argb) => new(argb);

        //  Dark.
        public static object DarkWindow(IServiceProvider _) => Brush(0xFF1E1E1E);   // ShellWindow
        public static object DarkPanel(IServiceProvider _) => Brush(0xFF252526);   // ShellPanel
        public static object DarkHeader(IServiceProvider _) => Brush(0xFF2D2D30);   // ShellHeader
        public static object DarkRowAlternate(IServiceProvider _) => Brush(0xFF2A2A2C);   // ShellRowAlternate
        public static object DarkBorder(IServiceProvider _) => Brush(0xFF3F3F46);   // ShellBorder
        public static object DarkEdge(IServiceProvider _) => Brush(0xFF4A4A50);   // ShellEdge
        public static object DarkControl(IServiceProvider _) => Brush(0xFF3C3C3C);   // ShellControl
        public static object DarkText(IServiceProvider _) => Brush(0xFFD4D4D4);   // ShellText
        public static object DarkTextDim(IServiceProvider _) => Brush(0xFF9D9D9D);   // ShellTextDim
        public static object DarkEcho(IServiceProvider _) => Brush(0xFF37373D);  // ShellEcho
        public static object DarkHover(IServiceProvider _) => Brush(0xFF2F3133);  // ShellHover
        public static object DarkWarning(IServiceProvider _) => Brush(0xFFCCA700);  // ShellWarning
        public static object DarkProblem(IServiceProvider _) => Brush(0xFFF14C4C);  // ShellProblem

        //  Light.
        public static object LightWindow(IServiceProvider _) => Brush(0xFFF3F3F3);
        /// <summary>
        /// Each light builder matches the dark one of the same name and is added under the same
        /// key, so a view asks for one key and gets the brush for the active variant.
        /// </summary>
        public static object LightPanel(IServiceProvider _) => Brush(0xFFFFFFFF);
        public static object LightHeader(IServiceProvider _) => Brush(0xFFE8E8E8);
        public static object LightRowAlternate(IServiceProvider _) => Brush(0xFFF7F7F7);
        public static object LightBorder(IServiceProvider _) => Brush(0xFFD4D4D4);
        public static object LightEdge(IServiceProvider _) => Brush(0xFFC4C4C4);
        public static object LightControl(IServiceProvider _) => Brush(0xFFE4E4E4);
        public static object LightText(IServiceProvider _) => Brush(0xFF1E1E1E);
        public static object LightTextDim(IServiceProvider _) => Brush(0xFF6E6E6E);
        public static object LightEcho(IServiceProvider _) => Brush(0xFFE4E6F1);
        public static object LightHover(IServiceProvider _) => Brush(0xFFECECEC);
        public static object LightWarning(IServiceProvider _) => Brush(0xFFBF8803);
        public static object LightProblem(IServiceProvider _) => Brush(0xFFE51400);

        /// <summary>TargetIcon: a ring with four ticks and a dot, on the 16-unit grid of the views' own icons.</summary>
        public static object TargetIcon(IServiceProvider _) => StreamGeometry.Parse(
            "F1 M8,2 A6,6 0 1 1 7.99,2 Z M8,3.5 A4.5,4.5 0 1 0 8.01,3.5 Z M8,6.5 A1.5,1.5 0 1 1 7.99,6.5 Z "
            + "M7.25,0 H8.75 V2 H7.25 Z M7.25,14 H8.75 V16 H7.25 Z M0,7.25 H2 V8.75 H0 Z M14,7.25 H16 V8.75 H14 Z");

        /// <summary>CommandEntry: a menu row that is a <c>CommandItem</c> - its words, its command, its
        /// refusal as the tip even while it is greyed, and shown only while the item is.</summary>
        public static object CommandEntry(IServiceProvider _)
        {
            // This runs only when the resource is first looked up, and Application.Current must be
            // set by then. If no MenuItem theme is found, BasedOn stays null and rows get only the
            // setters below.
            var entry = new ControlTheme(typeof(MenuItem))
            {
                BasedOn = Application.Current!.TryFindResource(typeof(MenuItem), out var fluent) ? fluent as ControlTheme : null,
            };
            // These bindings resolve against each row's item, so that item must expose Header,
            // Command, Shown and Tip.
            entry.Setters.Add(new Setter(MenuItem.HeaderProperty, new Binding("Header")));
            entry.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding("Command")));
            entry.Setters.Add(new Setter(Visual.IsVisibleProperty, new Binding("Shown")));
            entry.Setters.Add(new Setter(ToolTip.TipProperty, new Binding("Tip")));
            // Without this a disabled row shows no tip, which would hide the refusal just when it
            // explains the grey.
            entry.Setters.Add(new Setter(ToolTip.ShowOnDisabledProperty, true));
            return entry;
        }
    }
}
