// Stands in for Mapsui's Map: Mapsui is not served by any registry here.
using Mapsui.Layers;

namespace Mapsui;

/// <summary>What a <see cref="UI.Avalonia.MapControl"/> shows: its layers, drawn first to last, and where it looks.</summary>
public sealed class Map
{
    public List<BaseLayer> Layers { get; } = [];

    public Navigator Navigator { get; } = new();
}
