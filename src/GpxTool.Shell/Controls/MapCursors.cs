using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Controls;

/// <summary>
/// The map's cursors: a drawn pen nib with a plus or minus sign, with standard cursors
/// standing in where drawing them fails.
/// </summary>
public static class MapCursors
{
    private static readonly Cursor Pen;
    private static readonly Cursor Remove;
    private static readonly Cursor Move;
    private static readonly Cursor Hand;
    private static readonly Cursor Pinned;

    // The pen nib on a 32-pixel bitmap; its tip at (2, 30) is the hotspot.
    private const string Nib = "M2,30 L5,21 L19,7 L25,13 L11,27 Z M20,6 L23,3 L29,9 L26,12 Z";
    // The sign drawn over the nib: a plus for adding, a bar for removing.
    private const string Plus = "M23,19 L27,19 L27,23 L31,23 L31,27 L27,27 L27,31 L23,31 L23,27 L19,27 L19,23 L23,23 Z";
    private const string Minus = "M19,23 L31,23 L31,27 L19,27 Z";

    /// <summary>The drawn cursor images, null where drawing them failed.</summary>
    public static Bitmap? PenImage { get; }
    public static Bitmap? RemoveImage { get; }

    /// <summary>Whether the drawn cursors could be created.</summary>
    public static bool Drawn { get; }

    static MapCursors()
    {
        // The standard cursors are made outside the try, so they exist even when drawing fails.
        Move = new Cursor(StandardCursorType.SizeAll);
        Hand = new Cursor(StandardCursorType.Hand);
        Pinned = new Cursor(StandardCursorType.No);

        // A failure partway through can leave PenImage set while Drawn stays false; Drawn is the
        // flag that says both drawn cursors are in use.
        try
        {
            PenImage = Draw(Plus);
            RemoveImage = Draw(Minus);
            // The hotspot sits on the nib's tip at (2, 30), so the pen acts where its point shows.
            Pen = new Cursor(PenImage, new PixelPoint(2, 30));
            Remove = new Cursor(RemoveImage, new PixelPoint(2, 30));
            Drawn = true;
        }
        catch (Exception)
        {
            // Where the drawn cursors cannot be created, standard cursors stand in.
            Pen = new Cursor(StandardCursorType.Cross);
            Remove = new Cursor(StandardCursorType.No);
        }
    }

    /// <summary>The cursor for a kind of map interaction.</summary>
    public static Cursor For(MapCursorKind kind) => kind switch
    {
        MapCursorKind.Pen => Pen,
        MapCursorKind.Move => Move,
        MapCursorKind.Remove => Remove,
        MapCursorKind.Hand => Hand,
        MapCursorKind.Pinned => Pinned,
        _ => Cursor.Default,
    };

    /// <summary>
    /// Each image is the nib plus one sign, black with a one-pixel white outline so it stays
    /// visible over dark and light map tiles.
    /// </summary>
    private static Bitmap Draw(string sign)
    {
        // 32 by 32 pixels at 96 DPI.
        var bitmap = new RenderTargetBitmap(new PixelSize(32, 32), new Vector(96, 96));
        using var context = bitmap.CreateDrawingContext();
        // Bevelled joins keep the nib's sharp corners from spiking past the 32-pixel bitmap; 10 is
        // the miter limit.
        var outline = new Avalonia.Media.Pen(Brushes.White, 1, null, PenLineCap.Flat, PenLineJoin.Bevel, 10);
        context.DrawGeometry(Brushes.Black, outline, StreamGeometry.Parse(Nib));
        context.DrawGeometry(Brushes.Black, outline, StreamGeometry.Parse(sign));
        return bitmap;
    }
}
