using System.Globalization;
using System.Xml.Linq;
using GpxTool.Core;

namespace GpxTool.Gpx;

/// <summary>
/// Between a GPX document and the tracks the program edits: each track segment read as a
/// Track, and its points written back into the very place they were read from. Everything
/// else the file carries - its metadata, waypoints, routes, other tracks, a track's
/// description, a point's heart rate - is left where it is, so a save changes only what was
/// edited.
///
/// What GPX has no word for is kept in the program's extensions: a variant's marks as
/// <c>ug:variantOf</c> in its track's extensions, and a point laid by the router as
/// <c>ug:routed</c> in the point's.
/// </summary>
public sealed class GpxTrackMapper
{
    static XNamespace G => GpxDocument.Gpx11;

    static XNamespace Ug => GpxDocument.Ours;

    /// <summary>
    /// One track of a document and where it lives there: its <c>trk</c>, and the segment
    /// whose points it is (none yet for a track that never had a point).
    /// </summary>
    public sealed class MappedTrack
    {
        internal MappedTrack(Track track, XElement trk, XElement? segment, List<(TrackPoint Point, XElement Element)> read)
        {
            Track = track;
            Trk = trk;
            Segment = segment;
            Read = read;
        }

        public Track Track { get; }

        internal XElement Trk { get; }

        internal XElement? Segment { get; set; }

        /// <summary>
        /// Each point as it was last read or written, with the element it came from: where a
        /// point's other data is found again when it is written back.
        /// </summary>
        internal List<(TrackPoint Point, XElement Element)> Read { get; set; }
    }

    /// <summary>
    /// One MappedTrack per track segment, in the document's order; a track with no segment
    /// yet is one empty track. What could not be read is told to <paramref name="log"/>.
    /// </summary>
    public IReadOnlyList<MappedTrack> Read(GpxDocument document, Action<string>? log)
    {
        var tracks = new List<MappedTrack>();
        foreach (var trk in document.Xml.Root!.Children("trk"))
        {
            var name = trk.Child("name")?.Value;
            var segments = trk.Children("trkseg").ToList();
            foreach (var segment in segments.Count == 0 ? [null] : segments.Cast<XElement?>())
            {
                var read = new List<(TrackPoint, XElement)>();
                foreach (var element in segment?.Children("trkpt") ?? [])
                {
                    if (Point(element) is { } point) read.Add((point, element));
                    else log?.Invoke($"! {name ?? "a track"}: a point without a readable lat and lon was left out.");
                }
                var track = new Track(name, read.Select(r => r.Item1)) { Variant = Variant(trk, name, log) };
                tracks.Add(new MappedTrack(track, trk, segment, read));
            }
        }
        return tracks;
    }

    /// <summary>
    /// Puts the track's points and marks back into its document. A point keeps whatever else
    /// its element carried, found again as Sources finds it - a point moved, or given another
    /// height, is a new point.
    /// </summary>
    public void Write(MappedTrack mapped)
    {
        var segment = mapped.Segment;
        if (segment is null)
        {
            mapped.Trk.Add(segment = new XElement(G + "trkseg"));
            mapped.Segment = segment;
        }

        var points = mapped.Track.Points;
        var sources = new Sources<TrackPoint>(mapped.Read, p => (p.Latitude, p.Longitude), p => p.Time).Match(points);
        var written = new List<(TrackPoint, XElement)>();
        for (var i = 0; i < points.Count; i++)
        {
            var element = sources[i] is { } source ? new XElement(source) : new XElement(G + "trkpt");
            Fill(element, points[i]);
            written.Add((points[i], element));
        }

        var old = segment.Children("trkpt").ToList();
        if (old.Count > 0)
        {
            old[0].AddBeforeSelf(written.Select(w => w.Item2));
            old.ForEach(p => p.Remove());
        }
        else
        {
            segment.AddFirst(written.Select(w => w.Item2));
        }
        mapped.Read = written;

        var extensions = mapped.Trk.Child("extensions");
        extensions?.Elements(Ug + "variantOf").Remove();
        if (mapped.Track.Variant is { } variant)
        {
            if (extensions is null) mapped.Trk.Add(extensions = new XElement(G + "extensions"));
            extensions.Add(new XElement(Ug + "variantOf", variant.Junctions.Select(j =>
                new XElement(Ug + "junction",
                             new XAttribute("end", j.End == JunctionEnd.Start ? "start" : "end"),
                             new XAttribute("lat", GpxDocument.Degrees(j.Latitude)),
                             new XAttribute("lon", GpxDocument.Degrees(j.Longitude)),
                             new XAttribute("pass", j.Pass)))));
        }
        else if (extensions is { HasElements: false })
        {
            extensions.Remove();
        }
    }

    /// <summary>
    /// Takes the track out of its document - its segment, or the whole <c>trk</c> where that
    /// was its only one - and returns what puts it back where it was.
    /// </summary>
    public static Action Remove(MappedTrack mapped)
    {
        XElement gone = mapped.Segment is { } segment && mapped.Trk.Children("trkseg").Count() > 1 ? segment : mapped.Trk;
        var parent = gone.Parent!;
        var before = gone.PreviousNode;
        gone.Remove();
        return () =>
        {
            if (before is null) parent.AddFirst(gone);
            else before.AddAfterSelf(gone);
        };
    }

    static TrackPoint? Point(XElement element)
    {
        if (GpxDocument.Number(element.Attribute("lat")?.Value) is not { } lat
            || GpxDocument.Number(element.Attribute("lon")?.Value) is not { } lon)
        {
            return null;
        }
        return new TrackPoint(lat, lon,
                              GpxDocument.Number(element.Child("ele")?.Value),
                              GpxDocument.Time(element.Child("time")?.Value) is { } when ? new DateTimeOffset(when) : null,
                              int.TryParse(element.Child("sat")?.Value, CultureInfo.InvariantCulture, out var sat) ? sat : 0,
                              element.Child("extensions")?.Element(Ug + "routed") is not null);
    }

    /// <summary>
    /// The element made to say what the point says, in the library's number format.
    /// </summary>
    static void Fill(XElement element, TrackPoint point)
    {
        element.SetAttributeValue("lat", GpxDocument.Degrees(point.Latitude));
        element.SetAttributeValue("lon", GpxDocument.Degrees(point.Longitude));
        element.Set("ele", point.Elevation is { } ele ? GpxDocument.Metres(ele) : null);
        element.Set("time", point.Time is { } time ? GpxDocument.Time(time.UtcDateTime) : null);
        element.Set("sat", point.Satellites > 0 ? point.Satellites.ToString(CultureInfo.InvariantCulture) : null);

        var extensions = element.Child("extensions");
        extensions?.Elements(Ug + "routed").Remove();
        if (point.Routed)
        {
            if (extensions is null) element.Add(extensions = new XElement(G + "extensions"));
            extensions.Add(new XElement(Ug + "routed"));
        }
        else if (extensions is { HasElements: false })
        {
            extensions.Remove();
        }
    }

    /// <summary>
    /// The marks in a track's <c>ug:variantOf</c>; null for a track that has none. A junction
    /// that cannot be read is left out, and said so.
    /// </summary>
    static VariantMark? Variant(XElement trk, string? name, Action<string>? log)
    {
        if (trk.Child("extensions")?.Element(Ug + "variantOf") is not { } variantOf) return null;

        var junctions = new List<JunctionMark>();
        foreach (var junction in variantOf.Elements(Ug + "junction"))
        {
            var end = (string?)junction.Attribute("end");
            if (GpxDocument.Number((string?)junction.Attribute("lat")) is { } lat
                && GpxDocument.Number((string?)junction.Attribute("lon")) is { } lon
                && int.TryParse((string?)junction.Attribute("pass"), CultureInfo.InvariantCulture, out var pass)
                && end is "start" or "end")
            {
                junctions.Add(new JunctionMark(lat, lon, end == "start" ? JunctionEnd.Start : JunctionEnd.End, pass));
            }
            else
            {
                log?.Invoke($"! {name ?? "a track"}: a junction of its variantOf could not be read and was left out.");
            }
        }
        return new VariantMark(junctions);
    }
}
