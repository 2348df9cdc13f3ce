using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// The files the library shows besides GPX: KML and KMZ from Google Earth, OziExplorer's
/// waypoint files and Garmin's FIT activities. Each is read into GPX, and nothing is done to
/// one until it has been converted - written as a .gpx beside it - so the original stays
/// as it arrived.
/// </summary>
public static class ForeignFormats
{
    /// <summary>
    /// A format by the name the user knows it by, and the extension its files carry.
    /// </summary>
    public sealed record Format(string Name, string Extension);

    static readonly Format[] Known =
    [
        new("KML", "kml"),
        new("KMZ", "kmz"),
        new("OziExplorer WPT", "wpt"),
        new("Garmin FIT", "fit"),
    ];

    /// <summary>
    /// The foreign format a file is in, by its extension; null for a .gpx and for whatever
    /// could not be read at all.
    /// </summary>
    public static Format? Of(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.');
        return Known.FirstOrDefault(f => f.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The file read into a GPX 1.1 document.
    /// </summary>
    internal static XDocument Read(string path)
    {
        switch (Of(path)!.Extension)
        {
            case "kml":
                return Kml(XDocument.Load(path));
            case "kmz":
                using (var zip = ZipFile.OpenRead(path))
                {
                    var kml = zip.Entries.FirstOrDefault(e => e.FullName.Equals("doc.kml", StringComparison.OrdinalIgnoreCase))
                           ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase))
                           ?? throw new InvalidDataException($"{Path.GetFileName(path)} holds no KML.");
                    using var stream = kml.Open();
                    return Kml(XDocument.Load(stream));
                }
            case "wpt":
                return Ozi(File.ReadAllLines(path, Encoding.Latin1), Path.GetFileName(path));
            default:
                return Fit.Read(File.ReadAllBytes(path), Path.GetFileName(path));
        }
    }

    static XNamespace G => GpxDocument.Gpx11;

    // ---- KML ----

    /// <summary>
    /// A placemark's point becomes a waypoint, its lines (LineString, gx:Track) a track with
    /// one segment each. Heights are kept only where the line says they are absolute: clamped
    /// to the ground, KML's default, they mean nothing.
    /// </summary>
    static XDocument Kml(XDocument kml)
    {
        var gpx = GpxDocument.Fresh();
        var root = gpx.Root!;
        if (kml.Root?.Child("Document")?.Child("name") is { } title)
        {
            root.Add(new XElement(G + "metadata", new XElement(G + "name", title.Value)));
        }

        var tracks = new List<XElement>();
        foreach (var placemark in kml.Descendants().Where(e => e.Name.LocalName == "Placemark"))
        {
            var name = placemark.Child("name")?.Value;
            var desc = placemark.Child("description")?.Value;
            var geometries = placemark.Descendants().ToList();

            foreach (var point in geometries.Where(e => e.Name.LocalName == "Point"))
            {
                if (Coordinates(point).ToList() is not [var at, ..]) continue;
                root.Add(Point("wpt", at.Lat, at.Lon, Absolute(point) ? at.Ele : null, null,
                               Named(name), desc is null ? null : new XElement(G + "desc", desc)));
            }

            var segments = new List<XElement>();
            foreach (var line in geometries.Where(e => e.Name.LocalName == "LineString"))
            {
                var heights = Absolute(line);
                segments.Add(new XElement(G + "trkseg",
                    Coordinates(line).Select(c => Point("trkpt", c.Lat, c.Lon, heights ? c.Ele : null, null))));
            }
            foreach (var track in geometries.Where(e => e.Name.LocalName == "Track"))
            {
                var heights = Absolute(track);
                var when = track.Children("when").Select(w => GpxDocument.Time(w.Value)).ToList();
                segments.Add(new XElement(G + "trkseg", track.Children("coord").Select((coord, i) =>
                {
                    var parts = coord.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return Point("trkpt", Number(parts[1]), Number(parts[0]),
                                 heights && parts.Length > 2 ? Number(parts[2]) : null,
                                 i < when.Count ? when[i] : null);
                })));
            }
            if (segments.Count > 0)
            {
                tracks.Add(new XElement(G + "trk", Named(name),
                                        desc is null ? null : new XElement(G + "desc", desc), segments));
            }
        }
        root.Add(tracks);
        return gpx;
    }

    static bool Absolute(XElement geometry) => geometry.Child("altitudeMode")?.Value.Trim() == "absolute";

    /// <summary>
    /// KML's "lon,lat[,alt]" tuples, apart by whitespace.
    /// </summary>
    static IEnumerable<(double Lat, double Lon, double? Ele)> Coordinates(XElement geometry) =>
        (geometry.Child("coordinates")?.Value ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(tuple => tuple.Split(','))
            .Select(parts => (Number(parts[1]), Number(parts[0]), parts.Length > 2 ? Number(parts[2]) : (double?)null));

    static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    // ---- OziExplorer waypoints ----

    /// <summary>
    /// OziExplorer's waypoint file: four lines of header - the second naming the datum - then
    /// one waypoint a line: number, name, latitude, longitude, date (days since 1899-12-30),
    /// ... description as the 11th field, altitude in feet as the 15th (-777 for none). A comma
    /// in a name or a description is written as the character 209.
    /// </summary>
    static XDocument Ozi(string[] lines, string file)
    {
        if (lines.Length < 4 || !lines[0].StartsWith("OziExplorer Waypoint File", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{file} is not an OziExplorer waypoint file.");
        }
        var datum = lines[1].Trim();
        if (!datum.Equals("WGS 84", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{file} is in the datum {datum}; only WGS 84 is read.");
        }

        var gpx = GpxDocument.Fresh();
        foreach (var line in lines.Skip(4).Where(l => l.Trim().Length > 0))
        {
            var fields = line.Split(',').Select(f => f.Trim().Replace('\u00D1', ',')).ToArray();
            if (fields.Length < 4) continue;

            DateTime? when = fields.Length > 4 && GpxDocument.Number(fields[4]) is { } days and > 0
                ? new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc).AddDays(days) : null;
            double? ele = fields.Length > 14 && GpxDocument.Number(fields[14]) is { } feet and not -777
                ? feet * 0.3048 : null;
            gpx.Root!.Add(Point("wpt", Number(fields[2]), Number(fields[3]), ele, when,
                                Named(fields[1]),
                                fields.Length > 10 && fields[10].Length > 0 ? new XElement(G + "desc", fields[10]) : null));
        }
        return gpx;
    }

    // ---- what every reader writes ----

    internal static XElement Point(string kind, double lat, double lon, double? ele, DateTime? when, params object?[] more) =>
        new(G + kind,
            new XAttribute("lat", GpxDocument.Degrees(lat)),
            new XAttribute("lon", GpxDocument.Degrees(lon)),
            ele is { } metres ? new XElement(G + "ele", GpxDocument.Metres(metres)) : null,
            when is { } time ? new XElement(G + "time", GpxDocument.Time(time)) : null,
            more);

    static XElement? Named(string? name) => string.IsNullOrEmpty(name) ? null : new XElement(G + "name", name);
}
