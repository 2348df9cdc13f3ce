/*
 * Wraps one file's mapped waypoint collection and keeps a per-waypoint hidden set, plus layer-wide
 * Visible and Locked flags. Rows are built lazily, one per index, and must be dropped through
 * Changed after the collection is edited. Show updates the hidden set, notifies the matching row
 * if it exists, and announces the change. Write hands the mapped data back to the mapper, and
 * Unsaved follows the file's Dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using GpxTool.Core;
using GpxTool.Gpx;

using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

// One open set of waypoints, after those of OpenDocument.
public sealed class OpenWaypoints : ObservableObject
{
    private readonly GpxWaypointMapper _mapper;
    private readonly GpxWaypointMapper.Mapped _mapped;
    private IReadOnlyList<WaypointRow> _rows;
    /// <summary>
    /// The set is keyed by object reference. Two waypoints with equal contents are hidden
    /// separately, and a replacing Waypoint object starts out shown unless Carry copies the state
    /// across.
    /// </summary>
    private readonly HashSet<Waypoint> _hidden = new(ReferenceEqualityComparer.Instance);
    private bool _visible = true;
    private bool _locked;

    public OpenWaypoints(OpenDocument file, string name, GpxWaypointMapper mapper, GpxWaypointMapper.Mapped mapped)
    {
        File = file;
        Name = name;
        _mapper = mapper;
        _mapped = mapped;
        file.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OpenDocument.Dirty))
                OnPropertyChanged(nameof(Unsaved));
        };
    }

    public OpenDocument File { get; }

    public string Path => File.Path;

    public string Name { get; }

    public WaypointCollection Collection => _mapped.Collection;

    public int Count => Collection.Count;

    /// <summary>
    /// Rows are cached on first read and hold an index, not a waypoint. After inserts or removals
    /// they point at different entries until Changed clears the cache.
    /// </summary>
    public IReadOnlyList<WaypointRow> Waypoints =>
        _rows ??= [.. Collection.Waypoints.Select((_, index) => new WaypointRow(this, index))];

    /// <summary>
    /// Indices at or past Count read as not shown instead of throwing.
    /// </summary>
    public bool IsShown(int index) => index < Count && !_hidden.Contains(Collection[index]);

    public bool Drawn(int index) => Visible && IsShown(index);

    public void Show(int index, bool shown)
    {
        // Out-of-range or unchanged requests return before touching the set, so repeat calls raise
        // no events.
        if (index >= Count || IsShown(index) == shown)
            return;

        if (shown)
            _hidden.Remove(Collection[index]);
        else
            _hidden.Add(Collection[index]);

        var rows = _rows;
        // Only an already-built row is notified. If Waypoints was never read, no row exists yet.
        if (rows != null && index < rows.Count)
            rows[index].Notify();

        OnPropertyChanged(nameof(IsShown));
    }

    /// <summary>
    /// Copies hidden state from before to after, reading the source's set when from is given and
    /// this one otherwise. It only ever adds, so a shown before leaves after's state as it was.
    /// </summary>
    public void Carry(Waypoint before, Waypoint after, OpenWaypoints from = null)
    {
        if ((from ?? this)._hidden.Contains(before))
            _hidden.Add(after);
    }

    public bool Unsaved => File.Dirty;

    public bool Visible
    {
        get => _visible;
        set => SetProperty(ref _visible, value);
    }

    public bool Locked
    {
        get => _locked;
        set => SetProperty(ref _locked, value);
    }

    /// <summary>
    /// Call this after the collection changes. The next Waypoints read rebuilds the rows against
    /// the new indices.
    /// </summary>
    public void Changed()
    {
        _rows = null;
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(Waypoints));
    }

    public void Write() => _mapper.Write(_mapped);
}

public sealed record WaypointRow(OpenWaypoints File, int Index) : INotifyPropertyChanged
{
    public Waypoint Waypoint => File.Collection[Index];

    public string Name => Waypoint.Name;

    public bool Shown
    {
        get => File.IsShown(Index);
        set => File.Show(Index, value);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Only Shown is announced, since Waypoint and Name are read through on every access.
    /// </summary>
    internal void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Shown)));

    /// <summary>
    /// Rows compare equal when they share the same OpenWaypoints instance and index, regardless of
    /// which waypoint now sits there.
    /// </summary>
    public bool Equals(WaypointRow other) =>
        other is not null && ReferenceEquals(File, other.File) && Index == other.Index;

    public override int GetHashCode() => HashCode.Combine(File, Index);
}
