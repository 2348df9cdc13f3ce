// Stands in for Mapsui's layers: Mapsui is not served by any registry here.
namespace Mapsui.Layers;

/// <summary>One layer of a <see cref="Map"/>. What a layer draws is its own business: tile layers draw
/// their tiles, and any other kind is drawn by what was registered for it with
/// <see cref="UI.Avalonia.MapControl.RegisterLayerRenderer{TLayer}"/>.</summary>
public abstract class BaseLayer
{
    public string Name { get; set; } = "";

    /// <summary>A layer turned off stays in the map and is skipped when drawing.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>0 (unseen) to 1.</summary>
    public double Opacity { get; set; } = 1;
}
