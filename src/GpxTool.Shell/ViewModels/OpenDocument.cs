/*
 * OpenDocument holds one open file: its path, its parsed GpxDocument, a Dirty flag that raises
 * change notifications, and a LaidOut flag seeded from the document. OpenTrack wraps one mapped
 * track of such a file. It relays the file's Dirty changes as its own Unsaved and keeps list-tree
 * state: a track is a spine when it has variants and a variant when it has a family spine.
 * Compound parts and a compound head feed the same Folds, Indented and Beneath views. Each setter
 * re-announces the derived properties that read its field, so bindings on Folds or Indented stay
 * current.
 */
using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;

namespace GpxTool.Shell.ViewModels;

// One open file.
public sealed class OpenDocument : ObservableObject
{
    private bool _dirty;

    public OpenDocument(string path, GpxDocument document)
    {
        Path = path;
        Document = document;
        // LaidOut starts from the document's IsFormatted value and can be set later, but it raises
        // no change notification.
        LaidOut = document.IsFormatted;
    }

    public string Path { get; set; }

    public GpxDocument Document { get; }

    /// <summary>
    /// Dirty raises PropertyChanged, and each OpenTrack and OpenWaypoints built on this file
    /// listens for it to re-announce its own Unsaved.
    /// </summary>
    public bool Dirty
    {
        get => _dirty;
        set => SetProperty(ref _dirty, value);
    }

    public bool LaidOut { get; set; }
}

// One track on the map.
public sealed class OpenTrack : ObservableObject
{
    private string _name;
    private bool _visible = true;
    private bool _locked;
    private Selection _selection = Selection.Empty;
    private IReadOnlyList<OpenTrack> _variants = Array.Empty<OpenTrack>();
    private OpenTrack _familySpine;
    private bool _folded;
    private bool _inView = true;
    private string _problem;
    private bool _notYetAttached;
    private IReadOnlyList<OpenTrack> _parts = Array.Empty<OpenTrack>();
    private OpenTrack _compoundHead;

    public OpenTrack(OpenDocument file, string name, GpxTrackMapper.MappedTrack mapped)
    {
        File = file;
        Mapped = mapped;
        _name = name;
        // Only Dirty is relayed, because Unsaved has no field of its own and reads straight
        // through to File.Dirty.
        file.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OpenDocument.Dirty))
                OnPropertyChanged(nameof(Unsaved));
        };
    }

    public TrackColour Colour { get; set; } = TrackPalette.At(0);

    public string Holding { get; set; } = "";

    public OpenDocument File { get; }

    public GpxTrackMapper.MappedTrack Mapped { get; }

    public string Path => File.Path;

    public bool Unsaved => File.Dirty;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public Track Track => Mapped.Track;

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

    public Selection Selection
    {
        get => _selection;
        set
        {
            // HasSelection is derived from Selection, so it is announced only when SetProperty
            // reports a real change.
            if (SetProperty(ref _selection, value))
                OnPropertyChanged(nameof(HasSelection));
        }
    }

    public bool HasSelection => !Selection.IsEmpty;

    public IReadOnlyList<OpenTrack> Variants
    {
        get => _variants;
        set
        {
            // IsSpine and Folds both read the variant count. Setting the same list instance
            // returns early without re-announcing them.
            if (!SetProperty(ref _variants, value))
                return;
            OnPropertyChanged(nameof(IsSpine));
            OnPropertyChanged(nameof(Folds));
        }
    }

    public bool IsSpine => _variants.Count > 0;

    public OpenTrack FamilySpine
    {
        get => _familySpine;
        set
        {
            // Setting a spine turns this track into an indented variant, and setting null reverses
            // both.
            if (!SetProperty(ref _familySpine, value))
                return;
            OnPropertyChanged(nameof(IsVariant));
            OnPropertyChanged(nameof(Indented));
        }
    }

    public bool IsVariant => _familySpine is not null;

    public bool Folded
    {
        get => _folded;
        set
        {
            if (SetProperty(ref _folded, value))
                OnPropertyChanged(nameof(FoldGlyph));
        }
    }

    public string FoldGlyph => _folded ? "\uE76C" : "\uE70D";

    public bool InView
    {
        get => _inView;
        set => SetProperty(ref _inView, value);
    }

    public string Problem
    {
        get => _problem;
        set
        {
            if (SetProperty(ref _problem, value))
                OnPropertyChanged(nameof(HasProblem));
        }
    }

    /// <summary>
    /// Any non-null text counts as a problem. Only null clears it.
    /// </summary>
    public bool HasProblem => _problem != null;

    public Variant Resolved { get; set; }

    /// <summary>
    /// Yields zero to two marks, for Resolved's Start and then its End junction, skipping null
    /// ones. Each mark gives the junction's coordinates. When the junction is not attached, it also
    /// carries the track endpoint facing it, and otherwise null. A null Resolved or an empty track
    /// yields nothing, which also guards the index reads below.
    /// </summary>
    public IEnumerable<(double Latitude, double Longitude, TrackPoint? Loose)> JunctionMarks()
    {
        var variant = Resolved;
        if (variant is null || Track.Count == 0)
            yield break;

        foreach (var junction in new[] { variant.Start, variant.End })
        {
            if (junction is not { } j)
                continue;
            // Any End other than JunctionEnd.Start takes the last point. With 5 points, that is
            // Track[4], and otherwise Track[0].
            var end = j.Mark.End != JunctionEnd.Start ? Track[Track.Count - 1] : Track[0];
            yield return (j.Mark.Latitude, j.Mark.Longitude, j.IsAttached ? default(TrackPoint?) : end);
        }
    }

    /// <summary>
    /// Each side resolves to its spine, or to itself when it has none, and the two results are
    /// compared by reference. So a spine and each of its variants are family, as are two variants
    /// of one spine and a track with itself.
    /// </summary>
    public bool IsFamilyOf(OpenTrack other) =>
        ReferenceEquals(FamilySpine ?? this, other.FamilySpine ?? other);

    public bool NotYetAttached
    {
        get => _notYetAttached;
        set => SetProperty(ref _notYetAttached, value);
    }

    public IReadOnlyList<OpenTrack> Parts
    {
        get => _parts;
        set
        {
            if (SetProperty(ref _parts, value))
                OnPropertyChanged(nameof(Folds));
        }
    }

    public OpenTrack CompoundHead
    {
        get => _compoundHead;
        set
        {
            if (SetProperty(ref _compoundHead, value))
                OnPropertyChanged(nameof(Indented));
        }
    }

    /// <summary>
    /// IsCompound depends only on Holding, which raises no notification, and not on Parts or
    /// CompoundHead.
    /// </summary>
    public bool IsCompound => Holding.Length > 0;

    public bool Folds => IsSpine || _parts.Count > 0;

    public bool Indented => IsVariant || _compoundHead is not null;

    /// <summary>
    /// When a track has both variants and parts, Folds is true and Beneath returns only the
    /// variants.
    /// </summary>
    public IReadOnlyList<OpenTrack> Beneath => IsSpine ? _variants : _parts;

    /// <summary>
    /// Both figure sets are recomputed on every read, and SelectionFigures uses the current
    /// Selection.
    /// </summary>
    public TrackFigures Figures => GpxTool.Core.Figures.Of(Track, 10d);

    public TrackFigures SelectionFigures => GpxTool.Core.Figures.Of(Track, Selection, 10d);
}
