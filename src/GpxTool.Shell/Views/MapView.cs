/*
 * Embeds a Mapsui map that draws the open tracks, waypoint files and the previews of the editing
 * gestures, and turns pointer input on it into selections, solo edits, waypoint moves and
 * context-menu state. Attach must run first: it stores the shell, wires its change events and
 * installs tunnel-routed pointer handlers, and Corners and Basemap then read the shell it stored.
 * Draw removes every track and waypoint layer and rebuilds them from the shell's current state, so
 * the order of its Add calls is the stacking order. The press, move and release handlers share
 * nullable gesture fields that say which gesture is in progress, and each handler checks them in a
 * fixed priority order. Resolve is the common hit test that the selection, solo, menu and cursor
 * logic all depend on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GpxTool.Settings;
using GpxTool.Core;
using GpxTool.Providers.Map;
using GpxTool.Shell.Behaviours;
using GpxTool.Shell.Controls;
using GpxTool.Shell.ViewModels;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Projections;
using Mapsui.Tiling.Layers;
using SkiaSharp;

namespace GpxTool.Shell.Views;

/// <summary>
/// The map - an embedded Mapsui map drawing the open tracks and waypoints. It turns its own mouse input
/// into the workspace's selection and into the edits of the track in solo.
/// </summary>
public partial class MapView : UserControl
{
    /// <summary>
    /// Spacing handed to the track style for the direction arrows on every fully drawn track.
    /// </summary>
    const float ArrowSpacing = 110f;
    /// <summary>
    /// Radius in screen pixels around the erase sweep within which a solo point is marked; Erase
    /// compares squared distances, so the limit is 144.
    /// </summary>
    const double EraserPixels = 12d;
    /// <summary>
    /// Reach in screen pixels for segment hits in NearestSegment, and for the looser point hit that
    /// Resolve falls back to.
    /// </summary>
    const double LinePixels = 20d;
    /// <summary>
    /// Reach in screen pixels for a direct point hit; Resolve turns it into ground metres at the
    /// point's latitude before comparing.
    /// </summary>
    const double PointPixels = 10d;

    /// <summary>
    /// Set by Attach and read by nearly every member, so nothing else here may run before Attach.
    /// </summary>
    ShellViewModel _shell = null!;
    Action<string> _log = null!;
    Action<OpenTrack?> _picked = null!;
    ShellCommands? _commands;
    (OpenTrack track, int index, (int index, double latitude, double longitude)[] points)? _dragging;
    /// <summary>
    /// Last pointer position while a variant is being attached, used for the preview line; it is
    /// null until the first move and cleared again by the press that ends attaching.
    /// </summary>
    Point? _attachPointer;
    /// <summary>
    /// Marks a right press that ended attaching, so that its release is swallowed instead of acting
    /// as a solo erase or opening the context menu.
    /// </summary>
    bool _attachRightPress;
    (OpenTrack track, int index)? _inserting;
    (OpenTrack track, int anchor, int end)? _along;
    /// <summary>
    /// Set by Basemap; the Basemaps and Layers properties and ApplyLayers are valid only after that
    /// call.
    /// </summary>
    Basemaps _basemaps = null!;
    /// <summary>
    /// Whether the last viewport had a resolution below 1, the same test Draw uses to show points,
    /// so the viewport handler redraws only when that test flips.
    /// </summary>
    bool _drawingPoints;
    /// <summary>
    /// Screen position of a left press that has not yet turned into a drag; cleared once a drag or
    /// hold takes over, so later moves stop treating it as a fresh press.
    /// </summary>
    Point? _pressedAt;
    /// <summary>
    /// Anchor of a middle-button pan, moved on every pointer move; while it is set, Draw turns
    /// antialiasing off for the waypoint layers.
    /// </summary>
    Point? _panFrom;
    /// <summary>
    /// Position of the last right press outside solo, kept for MenuHeader to resolve again later.
    /// </summary>
    Point? _rightAt;
    /// <summary>
    /// Set by RightPress when the press landed on points that were already selected, so the menu
    /// speaks for the whole selection.
    /// </summary>
    bool _rightOnSelection;
    /// <summary>
    /// Set by RightPress when the press picked a waypoint, so the menu is titled with that
    /// waypoint.
    /// </summary>
    bool _rightOnWaypoint;
    /// <summary>
    /// Waypoint under a left press outside solo; it becomes a waypoint drag once the pointer moves
    /// more than 4 pixels.
    /// </summary>
    WaypointRow? _waypointPress;
    (WaypointRow row, double latitude, double longitude)? _draggingWaypoint;
    (double latitude, double longitude)? _pendingWaypoint;
    /// <summary>
    /// Last known pointer position, kept so the cursor and the insert preview can be recomputed
    /// when the drawing or the modifier changes without a move.
    /// </summary>
    Point? _lastPointer;
    /// <summary>
    /// Created in Attach; it reads the shell's edit modifier each time it is asked.
    /// </summary>
    ModifierKey _modifier = null!;
    /// <summary>
    /// Created in Attach; its hold callback is TookHold.
    /// </summary>
    PointHold _hold = null!;
    /// <summary>
    /// Routing session handed in through Route; every use tolerates null, so solo editing works
    /// without it.
    /// </summary>
    RoutingSession? _routing;
    /// <summary>
    /// Snap toggle built in Corners; Draw shows it only when routing can apply to the solo track.
    /// </summary>
    Avalonia.Controls.Primitives.ToggleButton? _magnet;
    /// <summary>
    /// Snapshot of every point of the dragged track taken at grab time, restored by PutBack before
    /// a move is committed or when it is cancelled.
    /// </summary>
    TrackPoint[]? _dragOriginal;
    /// <summary>
    /// Start of a right press in solo, the start of a possible erase sweep; null when no such press
    /// is in progress.
    /// </summary>
    Point? _rightPressedAt;
    /// <summary>
    /// End of the previous erase step, so each step tests points against the segment the pointer
    /// just crossed.
    /// </summary>
    Point _lastErasePoint;
    /// <summary>
    /// Freehand stroke being drawn in solo; it exists from the first drag beyond the click
    /// threshold until release.
    /// </summary>
    FreehandStroke? _stroke;

    /// <summary>
    /// Decides whether wheel input pans or zooms and carries out either one.
    /// </summary>
    readonly WheelZoom _wheel = new();
    /// <summary>
    /// Keeps the state of a left press in solo between press, hold, drag and release and returns
    /// what each step should do.
    /// </summary>
    readonly SoloPointer _soloPointer = new();
    /// <summary>
    /// Indices of solo points marked by the current right-button sweep, drawn as the erasing layer
    /// and removed together on release.
    /// </summary>
    readonly HashSet<int> _erasing = new();

    /// <summary>
    /// Valid only after Basemap has been called.
    /// </summary>
    public Basemaps Basemaps => _basemaps;
    public LayersViewModel Layers => _basemaps.Layers;

    /// <summary>
    /// Set by ShowCursor from the last resolved hit; readers get the kind for the last look, not a
    /// live one.
    /// </summary>
    public MapCursorKind CursorKind { get; private set; }

    /// <summary>
    /// True from a press on the map until the release or until pointer capture is lost.
    /// </summary>
    public bool Held { get; private set; }

    /// <summary>
    /// Raised when a click, right press or finished waypoint drag lands on a waypoint.
    /// </summary>
    public event Action<WaypointRow>? WaypointPicked;

    public MapView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the shell, log and pick callback and wires shell events, pointer handlers and the
    /// viewport listener; each call adds handlers again, so it is meant to run once.
    /// </summary>
    public void Attach(ShellViewModel shell, Action<string> log, Action<OpenTrack?> picked)
    {
        _shell = shell;
        _log = log;
        _picked = picked;
        _modifier = new(() => _shell.EditModifier);
        _hold = new(TookHold);
        TrackLayer.Register(_shell.Renderer);
        WaypointLayer.Register();

        // Hover changes only swap the hover layers rather than redrawing; a change of solo track
        // drops any point drag in progress, putting its points back.
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ShellViewModel.ProfileHover) or nameof(ShellViewModel.MapHover))
                ShowProfileHover();
            if (e.PropertyName == nameof(ShellViewModel.Solo))
                CancelDrag();
        };
        Map.PointerExited += (_, _) => _shell.MapHover = null;
        // Removes, replacements, moves and resets redraw the map; added tracks do not trigger a
        // redraw here.
        _shell.Open.CollectionChanged += (_, e) =>
        {
            if (e.Action != NotifyCollectionChangedAction.Add) Draw();
        };

        // Tunnel routing makes these handlers run on the way down to the map's inner elements, so
        // marking an event handled here stops it before later handlers see it.
        Map.AddHandler(InputElement.PointerPressedEvent, MapPressed, RoutingStrategies.Tunnel);
        Map.AddHandler(InputElement.PointerMovedEvent, MapMoved, RoutingStrategies.Tunnel);
        Map.AddHandler(InputElement.PointerReleasedEvent, MapReleased, RoutingStrategies.Tunnel);
        // Losing capture counts as letting go for Held, though the gesture fields stay as they
        // were until the next release.
        Map.PointerCaptureLost += (_, _) => Held = false;
        Map.AddHandler(InputElement.PointerWheelChangedEvent, MapWheel, RoutingStrategies.Tunnel);

        // The viewport handler posts its work to the UI thread; the preview is refreshed on every
        // change, but a full Draw is posted only when the point-display threshold is crossed, for
        // example zooming from resolution 1.2 to 0.8.
        var ui = Dispatcher.UIThread;
        Map.Map.Navigator.ViewportChanged += (_, _) =>
        {
            ui.Post(RefreshPreview);
            var drawingPoints = Map.Map.Navigator.Viewport.Resolution < 1;
            if (drawingPoints == _drawingPoints) return;
            _drawingPoints = drawingPoints;
            ui.Post(Draw);
        };
    }

    /// <summary>
    /// Fills the corner bars and the solo bar from the command lists; it reads _shell, so it must
    /// follow Attach.
    /// </summary>
    public void Corners(ShellCommands commands)
    {
        _commands = commands;
        // Each button is looked up by id with Single, so an id that is missing or present twice in
        // its list throws.
        EditCorner.Content = MapBars.Corner([Of(commands.Corner, "history.undo"), Of(commands.Corner, "history.redo"), Of(commands.Map, "selection.delete")]);
        _magnet = MapBars.Magnet(Of(commands.Corner, "draw.snap"), _shell);
        ((Panel)EditCorner.Content).Children.Insert(0, _magnet);
        SaveCorner.Content = MapBars.Corner([Of(commands.Corner, "file.save")]);
        FeedbackCorner.Content = MapBars.Corner([Of(commands.Corner, "view.feedback")]);
        // The solo bar title is bound to the solo track's name, so it follows renames and solo
        // changes without a redraw.
        SoloBar.Content = MapBars.Solo(_shell.Strings["Bar.SoloOn"], new Binding("Solo.Name") { Source = _shell }, commands.SoloBar);
        ZoomInButton.Click += (_, _) => Map.Map.Navigator.ZoomIn();
        ZoomOutButton.Click += (_, _) => Map.Map.Navigator.ZoomOut();
        ToolTip.SetTip(ZoomInButton, _shell.Strings["Command.ZoomIn"]);
        ToolTip.SetTip(ZoomOutButton, _shell.Strings["Command.ZoomOut"]);

        // Local lookup shared by all the buttons above.
        CommandItem Of(IEnumerable<CommandItem> among, string id) => among.Single(f => f.Id == id);
    }

    /// <summary>
    /// Takes the basemap source, applies its layers without redrawing yet, and builds the layers
    /// button and its panel.
    /// </summary>
    public void Basemap(Basemaps basemaps)
    {
        _basemaps = basemaps;
        Layers.Changed += ApplyLayers;
        // The parameterless overload is the Changed handler and redraws; this first call does not.
        ApplyLayers(false);
        var button = LayersPanel.Button(Layers, _shell.Strings);
        button.IsCheckedChanged += (_, _) =>
        {
            // The panel is built on the first toggle only; ??= keeps the same panel for later
            // toggles.
            LayersHost.Content ??= LayersPanel.Build(Layers, _shell.Strings, CentreOn, basemaps.Available, basemaps.AddBack, basemaps.AddRefusal, _shell);
            LayersHost.IsVisible = button.IsChecked == true;
        };
        LayersButtonHost.Content = button;
        // The modifier listener is attached to the top level each time the view joins the visual
        // tree.
        AttachedToVisualTree += (_, _) => _modifier.Listen(TopLevel.GetTopLevel(this), ModifierChanged);
        // A press anywhere outside the layers panel closes it; a press on the map that closes it goes no further.
        AttachedToVisualTree += (_, _) => TopLevel.GetTopLevel(this)?.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (button.IsChecked != true || e.Source is not Visual source) return;
            var chain = source.GetSelfAndVisualAncestors().ToList();
            if (chain.Contains(LayersHost) || chain.Contains(button)) return;
            button.IsChecked = false;
            if (chain.Contains(Map)) e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Handler for Layers.Changed: apply the tile layers and redraw the tracks over them.
    /// </summary>
    void ApplyLayers() => ApplyLayers(true);

    /// <summary>
    /// Brings the map's tile layers in line with the wanted list: when they already match in order
    /// it only refreshes, otherwise every tile layer is removed and the wanted ones are inserted at
    /// indices 0 upward, so tiles stay below the track and waypoint layers.
    /// </summary>
    void ApplyLayers(bool draw)
    {
        var wanted = _basemaps.Wanted();
        if (Map.Map.Layers.OfType<TileLayer>().SequenceEqual(wanted))
        {
            Map.Refresh(ChangeType.Continuous);
            return;
        }
        foreach (var layer in Map.Map.Layers.OfType<TileLayer>().ToList())
            Map.Map.Layers.Remove(layer);
        for (var i = 0; i < wanted.Count; i++)
            Map.Map.Layers.Insert(i, wanted[i]);
        if (draw) Draw();
    }

    /// <summary>
    /// Zooms to the area a basemap covers; any failure is logged with the layer name instead of
    /// being thrown.
    /// </summary>
    void CentreOn(MapLayer entry)
    {
        try
        {
            // Online layers count as the whole world between latitudes 85 south and 85 north; the
            // slope layer asks the basemaps, and any other entry is looked up by id.
            var coverage = entry.Online ? new Coverage(-180, -85, 180, 85) : entry.Id == "slope" ? _basemaps.SlopeCoverage() : MapSources.CoverageOf(entry.Id);
            var (west, south) = SphericalMercator.FromLonLat(coverage.West, coverage.South);
            var (east, north) = SphericalMercator.FromLonLat(coverage.East, coverage.North);
            Map.Map.Navigator.ZoomToBox(new MRect(west, south, east, north));
        }
        catch (Exception e)
        {
            _log("! " + entry.Name + ": " + e.Message);
        }
    }

    /// <summary>The header of the context menu for the last right press: the waypoint, the selection, the point or the map.</summary>
    public string? MenuHeader()
    {
        // Without a recorded right press there is no header.
        if (_rightAt is not { } at) return null;
        if (_rightOnWaypoint && _shell.SelectedWaypoint is { } waypoint)
            return waypoint.Name ?? _shell.Strings["Inspector.Unnamed"];
        if (_rightOnSelection)
        {
            var selected = _shell.Open.Where(o => !o.Selection.IsEmpty).ToList();
            // One track with exactly one selected point names that point; any other selection
            // gives a count, for example 3 and 4 points on two tracks give 7.
            if (selected is [{ } only] && only.Selection.Count == 1)
                return _shell.Strings.Format("Menu.Point", only.Selection.Start, only.Name);
            return _shell.Strings.Format("Menu.Points", selected.Sum(o => o.Selection.Count));
        }
        // The stored press is resolved again under the current viewport, so the header matches
        // what is under that spot now.
        if (Resolve(at) is not { } hit) return _shell.Strings["Menu.Map"];
        return _shell.Strings.Format("Menu.Point", hit.index, hit.track.Name);
    }

    /// <summary>
    /// Records what a right press outside solo landed on for the context menu, and, unless it hit a
    /// waypoint or existing selection, selects what it hit.
    /// </summary>
    void RightPress(Point at)
    {
        _rightOnSelection = false;
        _rightOnWaypoint = false;
        var (lon, lat) = Ground(at);
        var hit = Resolve(at);
        // The ground position is offered only when no track was hit.
        _shell.RightGround = hit.HasValue ? null : (lat, lon);
        // A hit point gives its own coordinates; a segment or empty spot gives the ground under
        // the pointer, if finite.
        if (hit is { segment: false } onPoint)
        {
            var point = onPoint.track.Track[onPoint.index];
            _shell.RightPlace = (point.Latitude, point.Longitude);
        }
        else
            _shell.RightPlace = double.IsFinite(lat) && double.IsFinite(lon) ? (lat, lon) : null;
        // Broken junction marks are offered only outside solo.
        _shell.RightBroken = _shell.Solo != null ? null : BrokenMarkAt(at);
        if (_shell.Solo != null) return;
        // A waypoint takes precedence over a track under the same spot.
        if (WaypointAt(at) is { } waypoint)
        {
            _rightOnWaypoint = true;
            WaypointPicked?.Invoke(waypoint);
            return;
        }
        if (Resolve(at) is not { } taken) return;
        var selection = taken.track.Selection;
        // A point counts as selected if its index is in the selection; a segment needs both ends,
        // so with points 5 to 9 selected a hit on segment 9 to 10 is not.
        if (selection.Contains(taken.index) && (!taken.segment || selection.Contains(taken.index + 1)))
        {
            _rightOnSelection = true;
            return;
        }
        // Otherwise the hit replaces the selection, as a left click would.
        Take(taken, false);
    }

    /// <summary>
    /// Finds the spine point of the variant's family closest to the pointer within 10 pixels; an
    /// equal distance replaces the earlier match, so ties go to the later index.
    /// </summary>
    int? SpinePointAt(OpenTrack variant, Point at)
    {
        // No spine, or a hidden one, means nothing to attach onto.
        var spine = variant.FamilySpine;
        if (spine == null || !spine.Visible) return null;
        int? found = null;
        var best = 100d;
        for (var i = 0; i < spine.Track.Count; i++)
        {
            var screen = ScreenOf(spine.Track, i);
            var distance = (screen.X - at.X) * (screen.X - at.X) + (screen.Y - at.Y) * (screen.Y - at.Y);
            if (distance > best) continue;
            best = distance;
            found = i;
        }
        return found;
    }

    (OpenTrack track, JunctionEnd end)? BrokenMarkAt(Point at)
    {
        (OpenTrack track, JunctionEnd end)? found = null;
        // Squared pixel limit, so marks within 10 pixels of the pointer are considered.
        var best = 100d;
        foreach (var open in _shell.Open.Where(o => o.Visible))
            foreach (var junction in new[] { open.Resolved?.Start, open.Resolved?.End })
            {
                // Only ends that are not attached carry a broken mark.
                if (junction is not { IsAttached: false } loose) continue;
                var (x, y) = SphericalMercator.FromLonLat(loose.Mark.Longitude, loose.Mark.Latitude);
                var screen = Map.Map.Navigator.Viewport.WorldToScreen(x, y);
                var distance = (screen.X - at.X) * (screen.X - at.X) + (screen.Y - at.Y) * (screen.Y - at.Y);
                if (distance > best) continue;
                best = distance;
                found = (open, loose.Mark.End);
            }
        return found;
    }

    /// <summary>
    /// Returns the shown waypoint closest to the pointer within 10 pixels, skipping hidden and
    /// locked files.
    /// </summary>
    WaypointRow? WaypointAt(Point at)
    {
        var viewport = Map.Map.Navigator.Viewport;
        var best = 100d;
        WaypointRow? found = null;
        foreach (var waypoints in _shell.OpenWaypoints.Where(f => f.Visible && !f.Locked))
            for (var i = 0; i < waypoints.Count; i++)
            {
                if (!waypoints.IsShown(i)) continue;
                var waypoint = waypoints.Collection[i];
                var (x, y) = SphericalMercator.FromLonLat(waypoint.Longitude, waypoint.Latitude);
                var screen = viewport.WorldToScreen(x, y);
                var distance = (screen.X - at.X) * (screen.X - at.X) + (screen.Y - at.Y) * (screen.Y - at.Y);
                if (distance > best) continue;
                best = distance;
                found = new WaypointRow(waypoints, i);
            }
        return found;
    }

    /// <summary>
    /// Shows a marker for the new waypoint and opens the inline editor beside it; committing or
    /// cancelling clears the marker before redrawing.
    /// </summary>
    public void NameNewWaypoint(double latitude, double longitude, string initial, Action<string> keep)
    {
        _pendingWaypoint = (latitude, longitude);
        Draw();
        var (x, y) = SphericalMercator.FromLonLat(longitude, latitude);
        var screen = Map.Map.Navigator.Viewport.WorldToScreen(x, y);
        // The editor is placed to the right of the marker, offset by 0.6 of the marker size, and
        // 12 pixels above its centre.
        WaypointEditor.Margin = new Thickness(screen.X + WaypointStyle.Default.Size * 0.6, screen.Y - 12, 0, 0);
        RowRename.Edit(WaypointEditor, initial, typed =>
        {
            _pendingWaypoint = null;
            keep(typed);
            Draw();
        }, () =>
        {
            _pendingWaypoint = null;
            Draw();
        }, Map, null);
    }

    /// <summary>
    /// Rebuilds every track and waypoint layer from the shell's state; the order of the Add calls
    /// is the drawing order, with each track's stacks and concern halo under its line, junctions
    /// and previews next, the deferred layers in above over all tracks, then waypoints and hover.
    /// </summary>
    public void Draw()
    {
        foreach (var layer in Map.Map.Layers.OfType<TrackLayer>().ToList())
            Map.Map.Layers.Remove(layer);
        foreach (var layer in Map.Map.Layers.OfType<WaypointLayer>().ToList())
            Map.Map.Layers.Remove(layer);
        // The insert preview is hidden only when neither solo nor an insertion drag is active.
        if (_shell.Solo == null && _inserting == null)
            InsertPreview.Show(null, []);
        SoloFrame.IsVisible = SoloBar.IsVisible = _shell.Solo != null;
        if (_magnet != null)
            _magnet.IsVisible = _shell.Solo is { } soloShown && RoutingSession.Applies(soloShown) && _shell.Router != null;

        // Points are shown below one map unit per pixel, the same test the viewport handler uses.
        var points = Map.Map.Navigator.Viewport.Resolution < 1;
        var above = new List<TrackLayer>();
        // The accent colour depends on whether the selection lives on the map or echoes one made
        // elsewhere.
        var accent = _shell.Accent == SelectionHome.Map ? TrackStyle.Selected : TrackStyle.Echo;
        foreach (var open in _shell.Open.Where(o => o.Visible))
        {
            var mercator = Mercator(open.Track);
            // In solo every other track is drawn as a plain line: family members in their own
            // colour at alpha 110, the rest greyed, with no points, arrows, selection or caret.
            if (_shell.Solo is { } soloTrack && open != soloTrack)
            {
                TrackStyle greyed;
                if (!open.IsFamilyOf(soloTrack))
                    greyed = TrackStyle.Greyed;
                else
                {
                    greyed = TrackStyle.Default;
                    greyed.Colour = new SKColor(open.Colour.R, open.Colour.G, open.Colour.B, 110);
                }
                Map.Map.Layers.Add(new TrackLayer(open.Name, mercator, greyed));
                continue;
            }

            var style = TrackStyle.Default;
            style.Colour = new SKColor(open.Colour.R, open.Colour.G, open.Colour.B);
            style.PointRadius = points ? 3 : 0;
            style.ArrowSpacing = ArrowSpacing;
            // Only the solo track fades with distance from the caret along the track.
            var fade = _shell.Solo == open
                ? CaretFade.Of(Figures.Distances(open.Track), _shell.Caret, _shell.Settings.FadeNearMetres, _shell.Settings.FadeFarMetres)
                : null;
            if (points)
            {
                // With a positive stack radius every index of each stack run is marked, otherwise
                // only each run's first index.
                var radius = _shell.Settings.StackRadiusMetres;
                var stacks = Figures.Stacks(open.Track, radius);
                if (stacks.Count > 0)
                    Map.Map.Layers.Add(new TrackLayer(open.Name + "!stacks",
                        stacks.SelectMany(r => radius > 0 ? Enumerable.Range(r.Start, r.Count) : [r.Start]).Select(i => mercator[i]).ToArray(),
                        TrackStyle.Stack));
            }
            // A concern halo, 6 wider than the line, is drawn only outside solo and only on tracks
            // without a selection.
            if (_shell.Solo == null && _shell.Concerns.Contains(open) && open.Selection.IsEmpty)
            {
                var concern = accent;
                concern.Width = style.Width + 6;
                concern.PointRadius = 0;
                Map.Map.Layers.Add(new TrackLayer(open.Name + "~", mercator, concern));
            }
            // When the solo track has routed points at point zoom, the line is drawn without
            // points and a second layer draws only the non-routed points, with zero width so it
            // adds no line.
            if (points && open == _shell.Solo && open.Track.Points.Any(p => p.Routed))
            {
                var line = style;
                line.PointRadius = 0;
                Map.Map.Layers.Add(new TrackLayer(open.Name, mercator, line) { Fade = fade });
                var handles = style;
                handles.Width = 0;
                Map.Map.Layers.Add(new TrackLayer(open.Name + "!handles",
                    Enumerable.Range(0, mercator.Length).Where(i => !open.Track[i].Routed).Select(i => mercator[i]).ToArray(), handles));
            }
            else
                Map.Map.Layers.Add(new TrackLayer(open.Name, mercator, style) { Fade = fade });

            // Start, finish and caret markers are deferred so they sit above every track; the
            // caret index is clamped, so caret 12 on a 10-point track marks index 9.
            if (open == _shell.Solo && mercator.Length != 0)
            {
                var caret = mercator[Math.Clamp(_shell.Caret, 0, mercator.Length - 1)];
                above.Add(new TrackLayer(open.Name + "!start", [mercator[0]], TrackStyle.Start));
                above.Add(new TrackLayer(open.Name + "!finish", [mercator[^1]], TrackStyle.Finish));
                above.Add(new TrackLayer(open.Name + "!caret", [caret], TrackStyle.Caret));
                // The freehand preview runs from the caret through the points routing has settled,
                // then the part of the stroke after the last settled point; Item1 is latitude and
                // Item2 longitude.
                if (_stroke is { } stroke)
                {
                    var settled = _routing?.Settled ?? [];
                    var trail = settled.Count != 0 ? stroke.TrailAfter(settled[settled.Count - 1]) : stroke.Trail;
                    above.Add(new TrackLayer(open.Name + "!freehand",
                        [caret, .. settled.Concat(trail).Select(p => SphericalMercator.FromLonLat(p.Item2, p.Item1).ToMPoint())],
                        TrackStyle.Freehand));
                }
                // A dashed line from the caret shows the point still waiting for a route.
                if (_routing?.Waiting is { } waiting)
                {
                    var (x, y) = SphericalMercator.FromLonLat(waiting.Item2, waiting.Item1);
                    var dashed = TrackStyle.Freehand;
                    dashed.Dashed = true;
                    above.Add(new TrackLayer(open.Name + "!routing", [caret, new MPoint(x, y)], dashed));
                }
                // Marked indices past the end of the track are skipped and the rest drawn in
                // order.
                if (_erasing.Count > 0)
                    above.Add(new TrackLayer(open.Name + "!erasing",
                        _erasing.Where(i => i < mercator.Length).Order().Select(i => mercator[i]).ToArray(), TrackStyle.Erasing));
            }
            // Each selected run is its own layer named by track and start; run ends are inclusive,
            // so the slice goes to End + 1, and single points get the largest marker.
            foreach (var run in open.Selection.ClampedTo(open.Track).Runs)
            {
                var marked = accent;
                marked.PointRadius = run.Count == 1 ? 7 : points ? 5 : 6;
                above.Add(new TrackLayer($"{open.Name}#{run.Start}", mercator[run.Start..(run.End + 1)], marked));
            }
        }

        var junctions = new List<MPoint>();
        var broken = new List<MPoint>();
        // Junction marks come from visible tracks; in solo only the solo track and its family
        // count.
        foreach (var open in _shell.Open.Where(o => o.Visible && (_shell.Solo == null || o == _shell.Solo || o.IsFamilyOf(_shell.Solo))))
            foreach (var (lat, lon, link) in open.JunctionMarks())
            {
                var mark = SphericalMercator.FromLonLat(lon, lat).ToMPoint();
                // A mark without a link is a plain junction; a linked one is broken and gets a
                // line to where it links.
                if (link is not { } linked)
                {
                    junctions.Add(mark);
                    continue;
                }
                broken.Add(mark);
                Map.Map.Layers.Add(new TrackLayer(open.Name + "!link",
                    [SphericalMercator.FromLonLat(linked.Longitude, linked.Latitude).ToMPoint(), mark], TrackStyle.BrokenLink));
            }
        if (junctions.Count > 0)
            Map.Map.Layers.Add(new TrackLayer("junctions", junctions.ToArray(), TrackStyle.Junction));
        if (broken.Count > 0)
            Map.Map.Layers.Add(new TrackLayer("broken junctions", broken.ToArray(), TrackStyle.BrokenJunction));

        // While attaching, a line runs from the variant's chosen end to the spine point within
        // reach of the pointer, or else to the pointer itself.
        if (_shell.Attaching is (var variant, var end) && _attachPointer is { } pointer && variant.Track.Count > 0)
        {
            var tip = end != JunctionEnd.Start ? variant.Track[variant.Track.Count - 1] : variant.Track[0];
            MPoint? onto = null;
            if (SpinePointAt(variant, pointer) is { } spine)
            {
                var target = variant.FamilySpine.Track[spine];
                onto = SphericalMercator.FromLonLat(target.Longitude, target.Latitude).ToMPoint();
            }
            Map.Map.Layers.Add(new TrackLayer("attaching",
                [SphericalMercator.FromLonLat(tip.Longitude, tip.Latitude).ToMPoint(), onto ?? World(pointer)], TrackStyle.Attaching));
            if (onto != null)
                Map.Map.Layers.Add(new TrackLayer("attaching onto", [onto], TrackStyle.Junction));
        }

        // A repair preview joins the variant's chosen end to the place it would land, with a
        // junction marker there.
        var repair = _shell.Previewing;
        if (repair?.Lands is { } lands && repair.Variant.Track.Count > 0)
        {
            var repaired = repair.End != JunctionEnd.Start ? repair.Variant.Track[repair.Variant.Track.Count - 1] : repair.Variant.Track[0];
            var landing = SphericalMercator.FromLonLat(lands.Item2, lands.Item1).ToMPoint();
            Map.Map.Layers.Add(new TrackLayer("repair",
                [SphericalMercator.FromLonLat(repaired.Longitude, repaired.Latitude).ToMPoint(), landing], TrackStyle.Attaching));
            Map.Map.Layers.Add(new TrackLayer("repair lands", [landing], TrackStyle.Junction));
        }

        // The deferred layers go on top of all track layers added so far.
        foreach (var layer in above)
            Map.Map.Layers.Add(layer);

        // The selected waypoint is drawn larger by 10 in the accent colour, before the waypoint
        // files so the normal icon sits over the highlight.
        if (_shell.SelectedWaypoint is { } selected && selected.File.Drawn(selected.Index))
        {
            var waypoint = selected.Waypoint;
            var highlight = WaypointStyle.Default;
            highlight.Colour = accent.Colour;
            highlight.Size = WaypointStyle.Default.Size + 10;
            highlight.Labels = false;
            highlight.Antialias = _panFrom == null;
            Map.Map.Layers.Add(new WaypointLayer("selected waypoint",
                [new MapWaypoint(SphericalMercator.FromLonLat(waypoint.Longitude, waypoint.Latitude).ToMPoint(), null, WaypointIcons.For(waypoint.Symbol))],
                highlight));
        }
        // One layer per visible file; labels appear only at point zoom.
        foreach (var waypoints in _shell.OpenWaypoints.Where(f => f.Visible))
        {
            var shown = waypoints.Collection.Waypoints
                .Where((_, i) => waypoints.IsShown(i))
                .Select(w => new MapWaypoint(SphericalMercator.FromLonLat(w.Longitude, w.Latitude).ToMPoint(), w.Name, WaypointIcons.For(w.Symbol)))
                .ToArray();
            var plain = WaypointStyle.Default;
            plain.Labels = points;
            plain.Antialias = _panFrom == null;
            Map.Map.Layers.Add(new WaypointLayer(waypoints.Name, shown, plain));
        }
        if (_pendingWaypoint is { } pending)
        {
            var marker = WaypointStyle.Default;
            marker.Labels = false;
            marker.Antialias = _panFrom == null;
            Map.Map.Layers.Add(new WaypointLayer("new waypoint",
                [new MapWaypoint(SphericalMercator.FromLonLat(pending.longitude, pending.latitude).ToMPoint(), null, WaypointIcons.For(null))],
                marker));
        }
        // Hover markers go last, then the command states and the cursor are refreshed, because the
        // redraw may change what is under the pointer.
        AddProfileHover();
        Map.RefreshGraphics();
        _commands?.Refresh();
        if (_lastPointer is { } last)
            ShowCursor(last);
    }

    /// <summary>
    /// Publishes the track point under the pointer as the map hover; on a segment the nearer end by
    /// ground distance is used.
    /// </summary>
    void HoverOnMap(Point at)
    {
        (OpenTrack, int)? hover = null;
        if (Resolve(at) is { } hit)
        {
            var index = hit.index;
            if (hit.segment)
            {
                var (lon, lat) = Ground(at);
                var probe = new TrackPoint(lat, lon, null, null, 0, false);
                if (Geo.Distance(probe, hit.track.Track[index + 1]) < Geo.Distance(probe, hit.track.Track[index]))
                    index++;
            }
            hover = (hit.track, index);
        }
        // The shell is written only on a real change, since each write triggers a hover redraw.
        if (!Equals(hover, _shell.MapHover))
            _shell.MapHover = hover;
    }

    /// <summary>
    /// Swaps only the hover layers, which end in !hover, instead of rebuilding the whole map.
    /// </summary>
    void ShowProfileHover()
    {
        foreach (var layer in Map.Map.Layers.OfType<TrackLayer>().Where(l => l.Name.EndsWith("!hover", StringComparison.Ordinal)).ToList())
            Map.Map.Layers.Remove(layer);
        AddProfileHover();
        Map.RefreshGraphics();
    }

    void AddProfileHover()
    {
        // Map hover is drawn along with every profile hover; points of hidden tracks or
        // out-of-range indices are skipped.
        IReadOnlyList<(OpenTrack, int)> hovers = _shell.MapHover is { } onMap ? [.. _shell.ProfileHover, onMap] : _shell.ProfileHover;
        foreach (var (open, index) in hovers)
        {
            if (!open.Visible || index < 0 || index >= open.Track.Count) continue;
            var point = open.Track[index];
            Map.Map.Layers.Add(new TrackLayer(open.Name + "!hover",
                [SphericalMercator.FromLonLat(point.Longitude, point.Latitude).ToMPoint()], TrackStyle.Hover));
        }
    }

    /// <summary>
    /// One projected point per track point, in order, so indices into the result match track
    /// indices.
    /// </summary>
    static MPoint[] Mercator(Track track) =>
        track.Points.Select(p =>
        {
            var (x, y) = SphericalMercator.FromLonLat(p.Longitude, p.Latitude);
            return new MPoint(x, y);
        }).ToArray();

    /// <summary>
    /// Fits the track's bounding box grown by 5 percent of its width plus 1, so a single-point
    /// track still gets a box with size.
    /// </summary>
    public void ZoomTo(OpenTrack? open)
    {
        if (open == null || open.Track.Count == 0) return;
        var mercator = Mercator(open.Track);
        var box = new MRect(mercator.Min(p => p.X), mercator.Min(p => p.Y), mercator.Max(p => p.X), mercator.Max(p => p.Y));
        Map.Map.Navigator.ZoomToBox(box.Grow(box.Width * 0.05 + 1));
    }

    public void FrameIfOffScreen(OpenTrack open)
    {
        // Reframes only when no part of the track touches the current extent.
        if (open.Track.Count > 0 && !OnScreen.Touches(Mercator(open.Track), Map.Map.Navigator.Viewport.ToExtent()))
            ZoomTo(open);
    }

    /// <summary>
    /// Centres on one point without changing zoom; the index must lie within the track.
    /// </summary>
    public void CentreOn(OpenTrack open, int index)
    {
        var (x, y) = SphericalMercator.FromLonLat(open.Track[index].Longitude, open.Track[index].Latitude);
        Map.Map.Navigator.CenterOn(new MPoint(x, y));
    }

    /// <summary>
    /// A given index centres on that waypoint without zooming; otherwise all waypoints of the file
    /// are fitted like a track.
    /// </summary>
    public void ZoomTo(OpenWaypoints file, int? index)
    {
        if (file.Collection.Count == 0) return;
        if (index is { } one)
        {
            var (x, y) = SphericalMercator.FromLonLat(file.Collection[one].Longitude, file.Collection[one].Latitude);
            Map.Map.Navigator.CenterOn(new MPoint(x, y));
            return;
        }
        var mercator = file.Collection.Waypoints.Select(w => SphericalMercator.FromLonLat(w.Longitude, w.Latitude)).ToList();
        var box = new MRect(mercator.Min(p => p.Item1), mercator.Min(p => p.Item2), mercator.Max(p => p.Item1), mercator.Max(p => p.Item2));
        Map.Map.Navigator.ZoomToBox(box.Grow(box.Width * 0.05 + 1));
    }

    /// <summary>
    /// Starts a gesture; the checks run in priority order: ending an attach, right button, middle
    /// pan, left in solo, double click, waypoint, then track or empty map.
    /// </summary>
    void MapPressed(object? sender, PointerPressedEventArgs e)
    {
        Held = true;
        var properties = e.GetCurrentPoint(Map).Properties;
        _attachRightPress = false;
        // While attaching, a left press on a spine point attaches and any other left or right
        // press cancels.
        if (_shell.Attaching is (var attaching, _) && (properties.IsLeftButtonPressed || properties.IsRightButtonPressed))
        {
            var spine = properties.IsLeftButtonPressed ? SpinePointAt(attaching, e.GetPosition(Map)) : null;
            if (spine is { } onto) _commands?.Variants.AttachTo(onto);
            else _commands?.Variants.CancelAttach();
            _attachRightPress = properties.IsRightButtonPressed;
            _attachPointer = null;
            e.Handled = true;
            Draw();
            return;
        }
        // In solo a right press starts an erase sweep with capture; outside solo it records the
        // menu context and stays unhandled, so the event continues.
        if (properties.IsRightButtonPressed)
        {
            if (_shell.Solo != null)
            {
                _rightPressedAt = _lastErasePoint = e.GetPosition(Map);
                _erasing.Clear();
                ShowCursor(_rightPressedAt.Value);
                e.Pointer.Capture(Map);
                e.Handled = true;
                return;
            }
            _rightAt = e.GetPosition(Map);
            RightPress(_rightAt.Value);
            return;
        }
        // Middle button pans; capture keeps the moves coming when the pointer leaves the map.
        if (properties.IsMiddleButtonPressed)
        {
            _panFrom = e.GetPosition(Map);
            e.Pointer.Capture(Map);
            e.Handled = true;
            return;
        }
        if (!properties.IsLeftButtonPressed) return;

        var at = e.GetPosition(Map);
        if (_shell.Solo is { } solo)
        {
            // The solo pointer decides from the hit, click count, modifier and caret; a decision
            // may take back what the previous click drew, and the hold timer runs only while the
            // press is held.
            var decision = _soloPointer.Press(Hit(solo, at), e.ClickCount, _modifier.In(e.KeyModifiers), _shell.Caret);
            TakeBack(decision.TakeBack);
            _stroke = null;
            _pressedAt = _soloPointer.Holding ? at : null;
            if (_soloPointer.Holding) _hold.Start(e.Pointer);
            else _hold.Stop();
            e.Handled = true;
            return;
        }
        // A double click outside solo can enter solo on the track under it.
        if (e.ClickCount == 2)
        {
            DoubleClick(at);
            e.Handled = true;
            return;
        }
        if (WaypointAt(at) is { } waypoint)
        {
            _waypointPress = waypoint;
            _along = null;
            _pressedAt = at;
            e.Handled = true;
            return;
        }
        // A press on a track starts a sweep whose anchor and end are both the nearer point; a
        // press on empty map leaves _along null, so a drag becomes a rubber-band box.
        _along = Resolve(at) is { } hit ? (hit.track, Anchor(hit, at), Anchor(hit, at)) : null;
        _pressedAt = at;
        e.Handled = true;
    }

    /// <summary>The point a hit stands for: itself, or the nearer end of the segment under the cursor.</summary>
    int Anchor((OpenTrack track, int index, bool segment) hit, Point at)
    {
        // A tie between the two ends goes to the lower index.
        if (!hit.segment) return hit.index;
        var (lon, lat) = Ground(at);
        var probe = new TrackPoint(lat, lon, null, null, 0, false);
        var track = hit.track.Track;
        return Geo.Distance(probe, track[hit.index]) <= Geo.Distance(probe, track[hit.index + 1]) ? hit.index : hit.index + 1;
    }

    /// <summary>
    /// Enters solo on a track other than the current solo one, with the caret at the end of the
    /// stack at the nearer point.
    /// </summary>
    void DoubleClick(Point at)
    {
        if (Resolve(at) is { } hit && hit.track != _shell.Solo)
            _commands?.Solo.EnterSolo(hit.track, Selection.StackAt(hit.track.Track, Anchor(hit, at), _shell.Settings.GestureStackRadiusMetres).End, null);
    }

    /// <summary>
    /// Turns a press into a solo hit: nothing off the solo track, Line on a segment, or Point with
    /// every solo point within 10 pixels passed to the pointer logic.
    /// </summary>
    SoloHit Hit(OpenTrack solo, Point at)
    {
        if (Resolve(at) is not { } hit || hit.track != solo) return SoloHit.Empty;
        if (hit.segment) return new SoloHit(SoloHitKind.Line, hit.index, null);
        var track = solo.Track;
        var near = Enumerable.Range(0, track.Count)
            .Select(i =>
            {
                var screen = ScreenOf(track, i);
                // With both segment ends equal this is the plain squared distance to the point.
                return (Index: i, Squared: DistanceSquared(at.X, at.Y, screen.X, screen.Y, screen.X, screen.Y));
            })
            .Where(n => n.Squared <= 100);
        return new SoloHit(SoloHitKind.Point, hit.index, SoloPointer.Passes(near));
    }

    /// <summary>
    /// Hold timer callback: in solo with a pending press and no routing landing, it turns a
    /// DragPoint decision into a grab unless the point refuses to move.
    /// </summary>
    void TookHold()
    {
        if (_shell.Solo is not { } solo || _pressedAt is not { } at || (_routing?.Landing ?? false)) return;
        var decision = _soloPointer.Held();
        if (decision.Act != SoloAct.DragPoint || (_commands?.Solo.RefusesToMove(solo, decision.Index) ?? false)) return;
        // Clearing the press and recording where the hold took effect lets the release tell
        // whether the point was let go where it was taken.
        _pressedAt = null;
        _hold.TakenAt = at;
        _hold.Pointer?.Capture(Map);
        Grab(solo, decision.Index);
        ShowCursor(at);
    }

    /// <summary>
    /// Removes what the previous click drew, either an inserted point or a routing step.
    /// </summary>
    void TakeBack(SoloDrawn drawn)
    {
        if (drawn == SoloDrawn.Point) _commands?.Solo.TakeBackInsert();
        if (drawn == SoloDrawn.Route) _routing?.TakeBack();
    }

    public void Route(RoutingSession routing)
    {
        _routing = routing;
    }

    /// <summary>
    /// Extends the freehand stroke to the ground point under the pointer, spacing points by the
    /// configured interval.
    /// </summary>
    void LayAlong(Point to)
    {
        var (lon, lat) = Ground(to);
        _stroke?.LayTo(lat, lon, _shell.Settings.FreehandIntervalMetres);
    }

    /// <summary>
    /// Marks solo points near the path swept since the last step; testing against the segment from
    /// the previous point means a fast move does not skip points between events.
    /// </summary>
    void Erase(OpenTrack solo, Point to)
    {
        var last = _lastErasePoint;
        _lastErasePoint = to;
        var track = solo.Track;
        var before = _erasing.Count;
        for (var i = 0; i < track.Count; i++)
        {
            if (_erasing.Contains(i)) continue;
            var screen = ScreenOf(track, i);
            if (DistanceSquared(screen.X, screen.Y, last.X, last.Y, to.X, to.Y) > EraserPixels * EraserPixels) continue;
            // Points stacked with a hit point are marked together; without commands only the point
            // itself is.
            foreach (var taken in _commands?.Solo.StackTaken(solo, i) ?? [i])
                _erasing.Add(taken);
        }
        // The map is redrawn only when new points were marked.
        if (_erasing.Count != before) Draw();
    }

    /// <summary>
    /// Carries out a solo click: place the caret, act on a line, or draw a point or routing step at
    /// the ground position.
    /// </summary>
    void SoloClick(OpenTrack solo, SoloDecision click, Point at)
    {
        var (lon, lat) = Ground(at);
        switch (click.Act)
        {
            case SoloAct.Caret:
                _commands?.Solo.PlaceCaret(click.Index);
                return;
            case SoloAct.OnLine:
                // A click on a routed run moves its routed end onto its own position and puts the
                // caret there instead of inserting a point.
                if (RoutingSession.RoutedEnd(solo, click.Index) is { } end)
                {
                    var point = solo.Track[end];
                    _commands?.Solo.MovePoints(solo, [(end, point.Latitude, point.Longitude)]);
                    _commands?.Solo.PlaceCaret(end);
                    return;
                }
                _commands?.Solo.InsertAtSegment(solo, click.Index, lat, lon);
                return;
            case SoloAct.Draw:
                if (_routing?.Active ?? false)
                {
                    _routing.Click(lat, lon);
                    // Recording what was drawn lets the next press take it back.
                    _soloPointer.Drew(SoloDrawn.Route);
                    return;
                }
                _soloPointer.Drew(_commands?.Solo.InsertAtCaret(lat, lon) ?? false ? SoloDrawn.Point : SoloDrawn.Nothing);
                return;
        }
    }

    /// <summary>
    /// Projects a track point to screen pixels under the current viewport.
    /// </summary>
    Point ScreenOf(Track track, int index)
    {
        var (x, y) = SphericalMercator.FromLonLat(track[index].Longitude, track[index].Latitude);
        var screen = Map.Map.Navigator.Viewport.WorldToScreen(x, y);
        return new Point(screen.X, screen.Y);
    }

    /// <summary>Extends a selection along a track from where the press landed to the point nearest the cursor.</summary>
    void Sweep(Point to)
    {
        // Without a running sweep there is nothing to extend.
        if (_along is not { } along) return;
        var (lon, lat) = Ground(to);
        var probe = new TrackPoint(lat, lon, null, null, 0, false);
        var track = along.track.Track;
        // The end walks forward first and, if that gains nothing, backward; the selection on every
        // other track is cleared.
        var end = Walk(along.end, 1);
        if (end == along.end) end = Walk(along.end, -1);
        _along = (along.track, along.anchor, end);
        foreach (var open in _shell.Open)
            open.Selection = open == along.track ? Selection.Between(along.anchor, end) : Selection.Empty;
        Draw();

        // Steps while the distance does not grow, keeping the last strictly nearer point; for
        // example an end at 10 with the nearest point at 13 stops at 13 once 14 is further off.
        int Walk(int start, int step)
        {
            var best = start;
            var nearest = Geo.Distance(probe, track[start]);
            for (var i = start + step; i >= 0 && i < track.Count; i += step)
            {
                var distance = Geo.Distance(probe, track[i]);
                if (distance > nearest) break;
                if (distance < nearest)
                {
                    nearest = distance;
                    best = i;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Starts a point drag: the stack at the point moves as a whole when stacks collapse, otherwise
    /// only its last point, and the whole track is snapshotted for PutBack.
    /// </summary>
    void Grab(OpenTrack track, int index)
    {
        var stack = Selection.StackAt(track.Track, index, _shell.Settings.GestureStackRadiusMetres);
        int[] moved = _shell.Settings.CollapseStacks ? stack.Indices.ToArray() : [stack.End];
        // The handle is the grabbed point when it moves, else the last moved point.
        var held = moved.Contains(index) ? index : moved[^1];
        InsertPreview.Show(null, []);
        _dragOriginal = track.Track.Points.ToArray();
        _dragging = (track, held, moved.Select(i => (i, track.Track[i].Latitude, track.Track[i].Longitude)).ToArray());
    }

    (int index, double latitude, double longitude)[] Dragged((OpenTrack track, int index, (int index, double latitude, double longitude)[] points) held, Point at)
    {
        // Every dragged point is offset by the pointer's move relative to the handle's start, in
        // degrees: a handle at latitude 45.0 dragged to 45.001 moves every point up 0.001.
        var (lon, lat) = Ground(at);
        var grabbed = held.points.First(p => p.index == held.index);
        var up = lat - grabbed.latitude;
        var across = lon - grabbed.longitude;
        return held.points.Select(p => (p.index, p.latitude + up, p.longitude + across)).ToArray();
    }

    /// <summary>
    /// Tracks that can be hit: visible, unlocked and not empty.
    /// </summary>
    IEnumerable<OpenTrack> Selectable => _shell.Open.Where(o => o is { Visible: true, Locked: false, Track.Count: > 0 });

    (OpenTrack track, int index)? NearestSegment(Point at)
    {
        // Finds the segment closest on screen within 20 pixels; a later segment must be strictly
        // closer to replace an earlier one.
        var viewport = Map.Map.Navigator.Viewport;
        const double reach = LinePixels * LinePixels;
        (OpenTrack track, int index)? found = null;
        var best = double.MaxValue;
        foreach (var open in Selectable)
        {
            var mercator = Mercator(open.Track);
            for (var i = 0; i + 1 < mercator.Length; i++)
            {
                var a = viewport.WorldToScreen(mercator[i].X, mercator[i].Y);
                var b = viewport.WorldToScreen(mercator[i + 1].X, mercator[i + 1].Y);
                var distance = DistanceSquared(at.X, at.Y, a.X, a.Y, b.X, b.Y);
                if (distance >= best || distance > reach) continue;
                best = distance;
                found = (open, i);
            }
        }
        return found;
    }

    /// <summary>
    /// Squared distance from a point to a segment: the projection t is clamped to the ends, and a
    /// zero-length segment is treated as a point; for p(5,5) on a(0,0) to b(10,0), t is 0.5 and the
    /// result is 25.
    /// </summary>
    static double DistanceSquared(double px, double py, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var length = dx * dx + dy * dy;
        var t = length <= double.Epsilon ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / length, 0, 1);
        var ex = px - (ax + t * dx);
        var ey = py - (ay + t * dy);
        return ex * ex + ey * ey;
    }

    (OpenTrack? track, int index, double distance) Nearest(Point at)
    {
        // Nearest point over all selectable tracks by ground distance; with none it returns a null
        // track, index -1 and double.MaxValue.
        var (lon, lat) = Ground(at);
        OpenTrack? nearest = null;
        var index = -1;
        var best = double.MaxValue;
        foreach (var open in Selectable)
        {
            var (i, distance) = Figures.Nearest(open.Track, lat, lon);
            if (distance >= best) continue;
            best = distance;
            index = i;
            nearest = open;
        }
        return (nearest, index, best);
    }

    /// <summary>
    /// Wheel input is always consumed; the wheel helper pans for some input, with Control or timing
    /// as inputs to that choice, and zooms about the pointer otherwise.
    /// </summary>
    void MapWheel(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        if (_wheel.Pans(e.Delta.X, e.Delta.Y, e.KeyModifiers.HasFlag(KeyModifiers.Control), DateTime.UtcNow))
        {
            _wheel.Pan(Map.Map.Navigator, e.Delta.X, e.Delta.Y);
            return;
        }
        _wheel.Turn(Map.Map.Navigator, e.Delta.Y, e.GetPosition(Map), _shell.Settings.ZoomSpeed);
    }

    /// <summary>
    /// Cursor and hover follow every move, then the first active gesture takes the move in priority
    /// order.
    /// </summary>
    void MapMoved(object? sender, PointerEventArgs e)
    {
        _modifier.From(e.KeyModifiers);
        ShowCursor(e.GetPosition(Map));
        HoverOnMap(e.GetPosition(Map));
        if (_panFrom is { } panFrom)
        {
            var now = e.GetPosition(Map);
            var viewport = Map.Map.Navigator.Viewport;
            // Moves the centre against the pointer; screen y grows downward and world y upward,
            // hence the opposite signs.
            Map.Map.Navigator.CenterOn(viewport.CenterX - (now.X - panFrom.X) * viewport.Resolution, viewport.CenterY + (now.Y - panFrom.Y) * viewport.Resolution);
            _panFrom = now;
            e.Handled = true;
            return;
        }
        // While attaching, only the preview line follows the pointer.
        if (_shell.Attaching != null)
        {
            _attachPointer = e.GetPosition(Map);
            Draw();
            return;
        }
        // A point drag moves the track's points live; the lasting change is made only on release.
        if (_dragging is { } dragging)
        {
            foreach (var (index, latitude, longitude) in Dragged(dragging, e.GetPosition(Map)))
                dragging.track.Track.Move(index, latitude, longitude);
            Draw();
            e.Handled = true;
            return;
        }
        // A waypoint drag moves the waypoint live as well.
        if (_draggingWaypoint is { } draggingWaypoint)
        {
            var (lon, lat) = Ground(e.GetPosition(Map));
            draggingWaypoint.row.File.Collection.Move(draggingWaypoint.row.Index, lat, lon);
            Draw();
            e.Handled = true;
            return;
        }
        if (_inserting != null)
        {
            ShowWhereAPointWouldGo(e.GetPosition(Map));
            e.Handled = true;
            return;
        }
        // The erase sweep starts after 4 pixels of movement and then follows every move.
        if (_shell.Solo is { } erasingSolo && _rightPressedAt is { } rightFrom)
        {
            var at = e.GetPosition(Map);
            e.Handled = true;
            if (_erasing.Count > 0 || Math.Abs(rightFrom.X - at.X) + Math.Abs(rightFrom.Y - at.Y) > 4)
                Erase(erasingSolo, at);
            return;
        }
        // Hovering in solo without a press shows where a click would put a point.
        if (_shell.Solo is { } hovering && _pressedAt == null)
        {
            ShowCaretPreview(hovering, e.GetPosition(Map));
            return;
        }
        if (_pressedAt is not { } pressed) return;
        var to = e.GetPosition(Map);
        e.Handled = true;
        // Moves of 4 pixels or less, counted as x plus y, are still a click; 3 across and 1 down
        // is no drag.
        if (Math.Abs(pressed.X - to.X) + Math.Abs(pressed.Y - to.Y) <= 4) return;

        // The first real move turns a waypoint press into a drag, keeping the original position
        // for the release.
        if (_waypointPress is { } row)
        {
            var waypoint = row.Waypoint;
            _waypointPress = null;
            _pressedAt = null;
            _draggingWaypoint = (row, waypoint.Latitude, waypoint.Longitude);
            e.Pointer.Capture(Map);
            var (lon, lat) = Ground(to);
            row.File.Collection.Move(row.Index, lat, lon);
            Draw();
            return;
        }
        if (_shell.Solo is { } solo)
        {
            // While routing is landing, the press is forgotten rather than turned into a drag.
            if (_routing?.Landing ?? false)
            {
                _soloPointer.Forget();
                return;
            }
            _hold.Stop();
            var decision = _soloPointer.Dragged();
            if (decision.Act is SoloAct.DragPoint or SoloAct.DragLine)
            {
                _pressedAt = null;
                e.Pointer.Capture(Map);
                // Dragging a routed run moves its routed end instead of inserting a point.
                if (decision.Act == SoloAct.DragLine && RoutingSession.RoutedEnd(solo, decision.Index) is { } end)
                {
                    Grab(solo, end);
                    foreach (var (index, latitude, longitude) in Dragged(_dragging!.Value, to))
                        solo.Track.Move(index, latitude, longitude);
                    Draw();
                    return;
                }
                // Dragging any other line starts an insertion, shown as a preview until release.
                if (decision.Act == SoloAct.DragLine)
                {
                    _inserting = (solo, decision.Index);
                    ShowWhereAPointWouldGo(to);
                    return;
                }
                // A point drag starts unless the point refuses to move, in which case the move is
                // ignored.
                if (_commands?.Solo.RefusesToMove(solo, decision.Index) != true)
                {
                    Grab(solo, decision.Index);
                    foreach (var (index, latitude, longitude) in Dragged(_dragging!.Value, to))
                        solo.Track.Move(index, latitude, longitude);
                    Draw();
                    return;
                }
            }
            else if (decision.Act == SoloAct.Freehand)
            {
                // The stroke starts at the press position, and routing is notified before the
                // first extension.
                if (_stroke == null)
                {
                    var (lon, lat) = Ground(pressed);
                    _stroke = new FreehandStroke(lat, lon);
                    _routing?.StrokeOver();
                }
                LayAlong(to);
                _routing?.StrokeGrew(_stroke.Points);
                Draw();
            }
            return;
        }
        // A press on a track outside solo sweeps a selection along it.
        if (_along != null)
        {
            Sweep(to);
            return;
        }
        // Otherwise the rubber band spans press and pointer, whichever way the drag goes.
        Rubber.Margin = new Thickness(Math.Min(pressed.X, to.X), Math.Min(pressed.Y, to.Y), 0, 0);
        Rubber.Width = Math.Abs(pressed.X - to.X);
        Rubber.Height = Math.Abs(pressed.Y - to.Y);
        Rubber.IsVisible = true;
    }

    /// <summary>
    /// Ends a gesture; the checks run in the same spirit as the move handler: pan, swallowed attach
    /// release, erase, point drag, waypoint drag, insertion, then solo and plain clicks.
    /// </summary>
    void MapReleased(object? sender, PointerReleasedEventArgs e)
    {
        Held = false;
        if (e.InitialPressMouseButton == MouseButton.Middle)
        {
            _panFrom = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        // Kept for later cursor and preview refreshes.
        _lastPointer = e.GetPosition(Map);
        if (_attachRightPress && e.InitialPressMouseButton == MouseButton.Right)
        {
            e.Handled = true;
            return;
        }
        // A right release in solo removes the swept points, or a clicked point, or steps back
        // once; routing gets the first say on the last two.
        if (e.InitialPressMouseButton == MouseButton.Right && _rightPressedAt is { } rightFrom)
        {
            var rightTo = e.GetPosition(Map);
            _rightPressedAt = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            if (_shell.Solo is not { } erasingSolo) return;
            // Erasing counts as a sweep once any point was marked or the pointer moved more than 4
            // pixels.
            var swept = _erasing.Count > 0 || Math.Abs(rightFrom.X - rightTo.X) + Math.Abs(rightFrom.Y - rightTo.Y) > 4;
            if (swept) Erase(erasingSolo, rightTo);
            var erased = _erasing.ToArray();
            _erasing.Clear();
            if (swept)
                _commands?.Solo.RemovePoints(erasingSolo, erased);
            else if (Resolve(rightTo) is { segment: false } point && point.track == erasingSolo)
            {
                if (_routing?.HandleRemoved(erasingSolo, point.index) != true)
                    _commands?.Solo.RemoveAt(point.index);
            }
            else if (_routing?.Backspace(erasingSolo) != true)
                _commands?.Solo.Backspace();
            Draw();
            return;
        }
        if (e.InitialPressMouseButton != MouseButton.Left) return;

        _hold.Stop();
        var at = e.GetPosition(Map);
        // A drag let go where the hold took the point is put back without making a change.
        var letGo = _hold.LetGoWhereTaken(at);
        if (_dragging is { } dragging)
        {
            if (letGo)
            {
                _dragging = null;
                PutBack(dragging);
                Draw();
            }
            else
                Drop(dragging, at);
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        // The live move is undone first, so the waypoint's change comes only from the command,
        // which gets the final ground position.
        if (_draggingWaypoint is { } draggingWaypoint)
        {
            _draggingWaypoint = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            var (lon, lat) = Ground(e.GetPosition(Map));
            draggingWaypoint.row.File.Collection.Move(draggingWaypoint.row.Index, draggingWaypoint.latitude, draggingWaypoint.longitude);
            _commands?.Points.MoveWaypoint(draggingWaypoint.row, lat, lon);
            WaypointPicked?.Invoke(draggingWaypoint.row);
            Draw();
            return;
        }
        // An insertion drag inserts on the chosen segment at the release position.
        if (_inserting is { } inserting)
        {
            var (lon, lat) = Ground(e.GetPosition(Map));
            _inserting = null;
            ShowWhereAPointWouldGo(null);
            e.Pointer.Capture(null);
            e.Handled = true;
            _commands?.Solo.InsertAtSegment(inserting.track, inserting.index, lat, lon);
            return;
        }

        // The press state is read and cleared before acting, so an early return leaves no stale
        // press behind.
        var released = e.GetPosition(Map);
        var pressedAt = _pressedAt;
        var along = _along;
        _pressedAt = null;
        _along = null;
        _waypointPress = null;
        Rubber.IsVisible = false;
        if (pressedAt is not { } pressed) return;
        e.Handled = true;

        // In solo a stroke goes to routing when it is active, otherwise it is inserted; a release
        // within 4 pixels is a click.
        if (_shell.Solo is { } solo)
        {
            var decision = _soloPointer.Released();
            if (_stroke != null) LayAlong(released);
            var stroke = _stroke?.Points;
            _stroke = null;
            if (stroke is { Count: > 0 } && (_routing?.Active ?? false))
                _routing.Stroke(stroke);
            else if (stroke is { Count: > 0 })
                _commands?.Solo.InsertStroke(stroke);
            else if (Math.Abs(pressed.X - released.X) + Math.Abs(pressed.Y - released.Y) <= 4)
                SoloClick(solo, decision, released);
            Draw();
            return;
        }

        // Outside solo a release within 4 pixels is a click; a waypoint under it takes precedence.
        var still = Math.Abs(pressed.X - released.X) + Math.Abs(pressed.Y - released.Y) <= 4;
        if (still && WaypointAt(released) is { } waypoint)
        {
            WaypointPicked?.Invoke(waypoint);
            return;
        }
        if (_shell.Open.Count == 0)
        {
            _picked(null);
            return;
        }
        // A drag from a track finishes its sweep at the release point; a drag from empty map
        // selects by box, adding with Control.
        if (!still)
        {
            if (along is { } alongRun)
            {
                _along = alongRun;
                Sweep(released);
                _along = null;
                _picked(alongRun.track);
                return;
            }
            BoxSelect(pressed, released, e.KeyModifiers.HasFlag(KeyModifiers.Control));
            return;
        }
        if (Resolve(released) is not { } hit)
        {
            // When no track can be hit at all, the log says why the click selected nothing.
            if (Nearest(released).track == null)
                _log("nothing to select here - every shown track is locked; the lock in the workspace gutter opens one.");
            _picked(null);
            return;
        }
        // Shift extends the selection on the hit track.
        Take(hit, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }

    /// <summary>What is under the cursor: a point within reach, else a segment, else a point a little further off. Routed points only count as segments in solo.</summary>
    (OpenTrack track, int index, bool segment)? Resolve(Point at)
    {
        // The nearest point is found by ground distance, so pixel reaches are turned into metres
        // below.
        var (nearest, index, distance) = Nearest(at);
        if (nearest == null) return null;
        // Mercator metres a pixel, as ground metres there: the distance is measured on the ground.
        var resolution = Map.Map.Navigator.Viewport.Resolution * Math.Cos(nearest.Track[index].Latitude * Math.PI / 180);
        // In solo, routed points are never hit as points, only through their segments.
        var routed = _shell.Solo != null && nearest.Track[index].Routed;
        // For example resolution 2 at latitude 60 gives 1 metre a pixel, so a point within 10
        // metres is a direct hit and one within 20 a far hit.
        if (distance <= resolution * PointPixels && !routed) return (nearest, index, false);
        if (NearestSegment(at) is { } segment) return (segment.track, segment.index, true);
        // Written as a negation, so a NaN distance also gives no hit.
        if (!(distance <= resolution * LinePixels) || routed) return null;
        return (nearest, index, false);
    }

    /// <summary>
    /// Selects what was hit and clears every other track; extending works only on a track with an
    /// existing selection.
    /// </summary>
    void Take((OpenTrack track, int index, bool segment) hit, bool extend)
    {
        var (open, index, segment) = hit;
        foreach (var other in _shell.Open)
            if (other != open) other.Selection = Selection.Empty;
        open.Selection = extend && !open.Selection.IsEmpty
            ? open.Selection.ExtendedTo(index)
            : segment ? Selection.Between(index, index + 1) : Stack(open.Track, index);
        _picked(open);

        // A point click takes its whole stack when stacks collapse, otherwise only the stack's
        // last point.
        Selection Stack(Track track, int at)
        {
            var stack = Selection.StackAt(track, at, _shell.Settings.GestureStackRadiusMetres);
            return _shell.Settings.CollapseStacks ? stack : Selection.At(stack.End);
        }
    }

    /// <summary>
    /// Ends a drag: the live moves are undone and replaced by one command; a single moved point may
    /// be handled by routing instead.
    /// </summary>
    void Drop((OpenTrack track, int index, (int index, double latitude, double longitude)[] points) held, Point at)
    {
        _dragging = null;
        var moved = Dragged(held, at);
        PutBack(held);
        if (_commands == null)
        {
            Draw();
            return;
        }
        if (moved is [(var index, var latitude, var longitude)] && (_routing?.HandleMoved(held.track, index, latitude, longitude) ?? false))
        {
            Draw();
            return;
        }
        _commands.Solo.MovePoints(held.track, moved);
        Draw();
    }

    /// <summary>
    /// Drops a drag in progress without making a change.
    /// </summary>
    public void CancelDrag()
    {
        if (_dragging is not { } dragging) return;
        _dragging = null;
        PutBack(dragging);
        Draw();
    }

    /// <summary>
    /// Restores the snapshot when there is one, otherwise moves each dragged point back to its
    /// start, then clears the snapshot.
    /// </summary>
    void PutBack((OpenTrack track, int index, (int index, double latitude, double longitude)[] points) held)
    {
        if (_dragOriginal is { } original)
            held.track.Track.ReplaceAll(original);
        else
            foreach (var (index, latitude, longitude) in held.points)
                held.track.Track.Move(index, latitude, longitude);
        _dragOriginal = null;
    }

    /// <summary>
    /// Screen pixels to projected map coordinates.
    /// </summary>
    MPoint World(Point at)
    {
        var world = Map.Map.Navigator.Viewport.ScreenToWorld(at.X, at.Y);
        return new MPoint(world.X, world.Y);
    }

    (double lon, double lat) Ground(Point at)
    {
        // Screen pixels to longitude and latitude, in that order.
        var world = Map.Map.Navigator.Viewport.ScreenToWorld(at.X, at.Y);
        return SphericalMercator.ToLonLat(world.X, world.Y);
    }

    /// <summary>
    /// Selects, on each selectable track, the runs of consecutive points inside the box in
    /// projected coordinates; in add mode they are merged with an existing selection.
    /// </summary>
    void BoxSelect(Point corner, Point opposite, bool add)
    {
        var viewport = Map.Map.Navigator.Viewport;
        var one = viewport.ScreenToWorld(corner.X, corner.Y);
        var two = viewport.ScreenToWorld(opposite.X, opposite.Y);
        var left = Math.Min(one.X, two.X);
        var right = Math.Max(one.X, two.X);
        var bottom = Math.Min(one.Y, two.Y);
        var top = Math.Max(one.Y, two.Y);
        OpenTrack? first = null;
        var count = 0;
        foreach (var open in Selectable)
        {
            var mercator = Mercator(open.Track);
            var runs = new List<Run>();
            var start = -1;
            // Inside flags F T T F T give runs 1 to 2 and 4 to 4; a run still open at the end is
            // closed at the last point.
            for (var i = 0; i < mercator.Length; i++)
            {
                var inside = mercator[i].X >= left && mercator[i].X <= right && mercator[i].Y >= bottom && mercator[i].Y <= top;
                if (inside && start < 0)
                    start = i;
                else if (!inside && start >= 0)
                {
                    runs.Add(new Run(start, i - 1));
                    start = -1;
                }
            }
            if (start >= 0) runs.Add(new Run(start, mercator.Length - 1));
            open.Selection = add && !open.Selection.IsEmpty ? Selection.Of([.. open.Selection.Runs, .. runs]) : Selection.Of(runs);
            if (open.Selection.IsEmpty) continue;
            count += open.Selection.Count;
            first ??= open;
        }
        _picked(first);
        var tracks = _shell.Open.Count(o => !o.Selection.IsEmpty);
        // The log counts points and tracks, or says every shown track is locked when nothing could
        // be selected.
        _log(count != 0 || Selectable.Any()
            ? $"selected {count} {(count == 1 ? "point" : "points")}{(tracks > 1 ? $" across {tracks} tracks" : "")}."
            : "selected nothing - every shown track is locked; the lock in the workspace gutter opens one.");
    }

    /// <summary>The cursor for what a press at the pointer would do; the pointer is kept for the next look, when the modifier or the drawing changes under it.</summary>
    void ShowCursor(Point at)
    {
        _lastPointer = at;
        var solo = _shell.Solo;
        var hit = Resolve(at);
        // A point hit on the solo track decides the pinned and caret flags.
        var onSolo = hit is { segment: false } point && solo != null && point.track == solo;
        CursorKind = MapCursorRule.For(solo != null, hit is { segment: false }, hit != null,
            hit is { } onTrack && onTrack.track == solo, _rightPressedAt != null,
            onWaypoint: solo == null && WaypointAt(at) != null,
            pinned: onSolo && SoloCommands.PinnedEnd(solo!, hit!.Value.index),
            onCaret: onSolo && hit!.Value.index == _shell.Caret,
            modifier: _modifier.Held);
        Map.Cursor = MapCursors.For(CursorKind);
    }

    void ModifierChanged()
    {
        if (_lastPointer is { } at) ShowCursor(at);
        RefreshPreview();
    }

    /// <summary>
    /// In solo, recomputes the insertion or caret preview at the last pointer position, but not
    /// during a press or drag.
    /// </summary>
    void RefreshPreview()
    {
        if (_lastPointer is not { } at || _shell.Solo is not { } solo) return;
        if (_inserting != null)
        {
            ShowWhereAPointWouldGo(at);
            return;
        }
        if (_pressedAt == null && _dragging == null)
            ShowCaretPreview(solo, at);
    }

    /// <summary>Where a click would put a point: onto the segment under the cursor while the modifier is held, else after the caret.</summary>
    void ShowCaretPreview(OpenTrack solo, Point at)
    {
        var track = solo.Track;
        if (_modifier.Held)
        {
            // With the modifier, only a solo segment outside a routed run can take the point.
            var segment = Resolve(at) is { segment: true } hit && hit.track == solo && RoutingSession.RoutedEnd(solo, hit.index) == null ? hit.index : -1;
            if (segment < 0)
            {
                InsertPreview.Show(null, []);
                return;
            }
            InsertPreview.Show(at, [ScreenOf(track, segment), ScreenOf(track, segment + 1)]);
            return;
        }
        if (track.Count == 0)
        {
            InsertPreview.Show(null, []);
            return;
        }
        var caret = Math.Clamp(_shell.Caret, 0, track.Count - 1);
        // The preview joins the caret to the next handle; at the first or last point it shows one
        // end, so caret 4 on 10 points gives 4 and NextHandle(5).
        int[] ends = caret == 0 ? [0] : caret == track.Count - 1 ? [caret] : [caret, track.NextHandle(caret + 1)];
        InsertPreview.Show(at, [.. ends.Select(i => ScreenOf(track, i))]);
    }

    /// <summary>
    /// Shows the inserted point between the two ends of the segment being inserted into, or hides
    /// the preview when there is no position or insertion.
    /// </summary>
    void ShowWhereAPointWouldGo(Point? at)
    {
        if (at is not { } point || _inserting is not { } inserting)
        {
            InsertPreview.Show(null, []);
            return;
        }
        var track = inserting.track.Track;
        InsertPreview.Show(point, [ScreenOf(track, inserting.index), ScreenOf(track, inserting.index + 1)]);
    }
}
