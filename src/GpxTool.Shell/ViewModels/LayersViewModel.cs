#nullable disable
using System.Linq;

namespace GpxTool.Shell.ViewModels;

/// <summary>One layer over the map.</summary>
/// <remarks><para>
/// <see cref="Online"/> marks a layer that comes off the network.
/// </para><para>
/// <see cref="FromLibrary"/> marks a layer the shared library supplied; removing such a
/// layer is not recorded in the removed list.
/// </para></remarks>
public sealed record MapLayer(string Id, string Name, string Source, bool Online)
{
    public bool Visible { get; init; } = true;

    /// <summary>0 to 100.</summary>
    public int Opacity { get; init; } = 100;

    public bool FromLibrary { get; init; }
}

/// <summary>The stack of layers over the map.</summary>
public sealed class LayersViewModel
{
    private readonly List<MapLayer> _stack = [];
    private readonly List<string> _removed = [];

    /// <summary>The layers, the top one drawn last.</summary>
    public IReadOnlyList<MapLayer> Stack => _stack;

    /// <summary>
    /// Every layer taken off that the library did not supply.
    /// </summary>
    public IReadOnlyList<string> Removed => _removed;

    /// <summary>Raised when a layer is added, dropped, shown, hidden or given another opacity.</summary>
    public event Action Changed;

    /// <summary>Raised when layers are added, dropped or reordered, with <see cref="Changed"/> along with it.</summary>
    public event Action Rearranged;

    /// <summary>Adds a layer unless its id already holds one.</summary>
    public void Add(MapLayer layer, bool top = false)
    {
        if (Holds(layer.Id)) return;
        // Adding a layer again takes it back off the removed list.
        _removed.Remove(layer.Id);
        // Index 0 is the top of the stack, so MoveUp lowers a layer's index.
        if (top)
            _stack.Insert(0, layer);
        else
            _stack.Add(layer);
        Rearranged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>True while the stack holds a layer under this id.</summary>
    public bool Holds(string id) => _stack.Any(l => l.Id == id);

    /// <summary>The layer under this id, or <c>null</c>.</summary>
    public MapLayer Find(string id) => _stack.FirstOrDefault(l => l.Id == id);

    /// <summary>
    /// Takes the layer off for good. Returns <c>false</c> when nothing was there.
    /// Add it again to bring it back.
    /// </summary>
    public bool Remove(string id)
    {
        var index = IndexOf(id);
        if (index < 0) return false;
        // Library layers come off without a record. Any other layer is remembered as removed.
        if (!_stack[index].FromLibrary) _removed.Add(id);
        _stack.RemoveAt(index);
        Rearranged?.Invoke();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Takes the layer off the stack without recording it as a removal, for one
    /// a background command such as the DEM download is about to add again.</summary>
    public void Withdraw(string id)
    {
        // Unlike Remove, this leaves the removed list untouched.
        var index = IndexOf(id);
        if (index < 0) return;
        _stack.RemoveAt(index);
        Rearranged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Raises <see cref="Rearranged"/> and <see cref="Changed"/> so the map rebuilds
    /// its layers even though nothing in the stack changed.</summary>
    public void Invalidate()
    {
        Rearranged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Puts the layer one step nearer the top. False when there is nothing above it.</summary>
    public bool MoveUp(string id) => Move(id, -1);

    /// <summary>Puts the layer one step nearer the bottom. False when there is nothing below it.</summary>
    public bool MoveDown(string id) => Move(id, 1);

    public void Show(string id, bool visible) => Set(id, l => l with { Visible = visible });

    /// <summary>
    /// Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
    /// </summary>
    public void SetOpacity(string id, int percent) => Set(id, l => l with { Opacity = Math.Clamp(percent, 0, 100) });

    /// <summary>Puts back the remembered order and looks, so a layer kept over a restart gets its place back.</summary>
    /// <remarks><para>
    /// The layers named in <paramref name="removed"/> come off the stack and go on the
    /// removed list.
    /// </para><para>
    /// Layers the stack holds that the memory does not mention keep their place at the front.
    /// </para></remarks>
    public void Restore(IReadOnlyList<(string Id, bool Visible, int Opacity)> remembered, IEnumerable<string> removed = null)
    {
        // Unknown ids are skipped. Unlike Remove, a library layer named here does go on the
        // removed list.
        foreach (var id in removed ?? [])
        {
            var index = IndexOf(id);
            if (index < 0) continue;
            _stack.RemoveAt(index);
            _removed.Add(id);
        }

        // With nothing remembered, the order stays as it is, but the events still fire because
        // removals may have changed the stack.
        if (remembered.Count == 0)
        {
            Rearranged?.Invoke();
            Changed?.Invoke();
            return;
        }

        // Ids in the memory must be distinct, because ToDictionary throws on a repeat.
        var order = remembered.Select((r, i) => (r, i)).ToDictionary(x => x.r.Id, x => x.i);
        // Layers the memory does not mention sort at -1. OrderBy is stable, so they keep their
        // relative order at the front. Example: stack [A, B, C] with memory [C, A] becomes [B, C,
        // A].
        var sorted = _stack
            .Select(l => order.TryGetValue(l.Id, out var i)
                ? (Layer: l with { Visible = remembered[i].Visible, Opacity = Math.Clamp(remembered[i].Opacity, 0, 100) }, Order: i)
                : (Layer: l, Order: -1))
            .OrderBy(x => x.Order)
            .Select(x => x.Layer)
            .ToList();
        _stack.Clear();
        _stack.AddRange(sorted);
        Rearranged?.Invoke();
        Changed?.Invoke();
    }

    private int IndexOf(string id) => _stack.FindIndex(l => l.Id == id);

    private bool Move(string id, int by)
    {
        var index = IndexOf(id);
        var target = index + by;
        // Moving the top layer up or the bottom layer down does nothing and returns false.
        if (index < 0 || target < 0 || target >= _stack.Count) return false;
        (_stack[index], _stack[target]) = (_stack[target], _stack[index]);
        Rearranged?.Invoke();
        Changed?.Invoke();
        return true;
    }

    private void Set(string id, Func<MapLayer, MapLayer> change)
    {
        var index = IndexOf(id);
        if (index < 0) return;
        var before = _stack[index];
        _stack[index] = change(before);
        // Records compare by value, so a setting that changes nothing raises nothing. A look
        // change raises Changed but never Rearranged.
        if (_stack[index] == before) return;
        Changed?.Invoke();
    }
}
