using System.Xml.Linq;
using GpxTool.Core;

namespace GpxTool.Gpx;

/// <summary>
/// Between a GPX document and its waypoints: read as a WaypointCollection named as the file
/// names itself, and written back in their place. A waypoint keeps whatever else its element
/// carried - a link, a type, another program's extensions - through a rename, a note, a
/// symbol or a move.
/// </summary>
public sealed class GpxWaypointMapper
{
    static XNamespace G => GpxDocument.Gpx11;

    /// <summary>
    /// A document's waypoints, and the elements they were last read from or written to.
    /// </summary>
    public sealed class Mapped
    {
        internal Mapped(GpxDocument document, WaypointCollection collection, List<(Waypoint, XElement)> read)
        {
            Document = document;
            Collection = collection;
            Read = read;
        }

        internal GpxDocument Document { get; }

        public WaypointCollection Collection { get; }

        internal List<(Waypoint Waypoint, XElement Element)> Read { get; set; }
    }

    public Mapped Read(GpxDocument document)
    {
        var root = document.Xml.Root!;
        var read = new List<(Waypoint, XElement)>();
        foreach (var wpt in root.Children("wpt"))
        {
            if (GpxDocument.Number(wpt.Attribute("lat")?.Value) is not { } lat
                || GpxDocument.Number(wpt.Attribute("lon")?.Value) is not { } lon)
            {
                continue;
            }
            read.Add((new Waypoint(lat, lon,
                                   GpxDocument.Number(wpt.Child("ele")?.Value),
                                   GpxDocument.Time(wpt.Child("time")?.Value) is { } when ? new DateTimeOffset(when) : null,
                                   wpt.Child("name")?.Value,
                                   wpt.Child("desc")?.Value,
                                   wpt.Child("sym")?.Value), wpt));
        }
        var name = root.Child("metadata")?.Child("name")?.Value;
        return new Mapped(document, new WaypointCollection(name, read.Select(r => r.Item1)), read);
    }

    /// <summary>
    /// Puts the collection's waypoints into the document in place of the ones it held, where
    /// they stood.
    /// </summary>
    public void Write(Mapped mapped)
    {
        var root = mapped.Document.Xml.Root!;
        var waypoints = mapped.Collection.Waypoints;
        var sources = new Sources<Waypoint>(mapped.Read, w => (w.Latitude, w.Longitude), w => w.Name).Match(waypoints);
        var written = new List<(Waypoint, XElement)>();
        for (var i = 0; i < waypoints.Count; i++)
        {
            var waypoint = waypoints[i];
            var element = sources[i] is { } source ? new XElement(source) : new XElement(G + "wpt");
            element.SetAttributeValue("lat", GpxDocument.Degrees(waypoint.Latitude));
            element.SetAttributeValue("lon", GpxDocument.Degrees(waypoint.Longitude));
            element.Set("ele", waypoint.Elevation is { } ele ? GpxDocument.Metres(ele) : null);
            element.Set("time", waypoint.Time is { } time ? GpxDocument.Time(time.UtcDateTime) : null);
            element.Set("name", waypoint.Name);
            element.Set("desc", waypoint.Note);
            element.Set("sym", waypoint.Symbol);
            written.Add((waypoint, element));
        }

        var old = root.Children("wpt").ToList();
        if (old.Count > 0) old[0].AddBeforeSelf(written.Select(w => w.Item2));
        else if (root.Child("metadata") is { } metadata) metadata.AddAfterSelf(written.Select(w => w.Item2));
        else root.AddFirst(written.Select(w => w.Item2));
        old.ForEach(w => w.Remove());
        mapped.Read = written;
    }
}
