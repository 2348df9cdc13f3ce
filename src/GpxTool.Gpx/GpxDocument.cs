using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// One GPX file as it was read, and the one way the library writes every GPX back: GPX 1.1,
/// two spaces of indentation, the schema's order of elements, and one number format for
/// coordinates, heights and times. Written that way, a version differs from the one before
/// only where something was changed, so the history shows edits rather than reformatting.
/// </summary>
public sealed class GpxDocument
{
    internal static readonly XNamespace Gpx10 = "http://www.topografix.com/GPX/1/0";
    internal static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";

    /// <summary>
    /// The program's own extension elements - a variant's marks, a routed point - live in
    /// this one namespace, under the prefix <c>ug</c>.
    /// </summary>
    internal static readonly XNamespace Ours = "urn:unigpx:gpx:1";

    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    private GpxDocument(XDocument xml) => Xml = xml;

    /// <summary>
    /// The document, always in GPX 1.1 whatever it was read from: what the mappers read
    /// and write into.
    /// </summary>
    public XDocument Xml { get; }

    /// <summary>
    /// Whether the file on disk already is in the library's layout, byte for byte - a file
    /// that is not must be laid out (and that recorded) before its first edit, so the edit's
    /// version shows only the edit.
    /// </summary>
    public bool IsFormatted { get; private set; }

    /// <summary>
    /// Reads a GPX file (1.0 or 1.1), or one of the foreign formats, which come in as GPX and
    /// are never taken for laid out.
    /// </summary>
    public static GpxDocument Load(string path)
    {
        if (ForeignFormats.Of(path) is not null)
        {
            return new GpxDocument(ForeignFormats.Read(path));
        }

        var bytes = File.ReadAllBytes(path);
        XDocument xml;
        using (var stream = new MemoryStream(bytes))
        {
            xml = XDocument.Load(stream);
        }
        if (xml.Root is not { } root || root.Name.LocalName != "gpx")
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a GPX file.");
        }
        if (root.Name.Namespace == Gpx10)
        {
            Upgrade(root);
        }
        else if (root.Name.Namespace == XNamespace.None)
        {
            //
            // A GPX that names no namespace is taken for the 1.1 it most likely is.
            //
            foreach (var element in root.DescendantsAndSelf().Where(e => e.Name.Namespace == XNamespace.None))
            {
                element.Name = Gpx11 + element.Name.LocalName;
            }
        }

        var document = new GpxDocument(xml);
        // The comparison is byte for byte, so a byte order mark, CRLF line ends, other indentation
        // or a coordinate with more or fewer digits all make the file count as not laid out.
        // Laying out twice gives the same bytes, so a file saved here reads back as formatted.
        document.IsFormatted = bytes.AsSpan().SequenceEqual(document.ToBytes());
        return document;
    }

    /// <summary>
    /// A new document holding nothing yet, for the files the program writes itself.
    /// </summary>
    internal static GpxDocument Empty() => new(Fresh());

    /// <summary>
    /// An empty GPX 1.1 document, the root every document written by the program starts from.
    /// </summary>
    internal static XDocument Fresh() =>
        new(new XElement(Gpx11 + "gpx",
                         new XAttribute("version", "1.1"),
                         new XAttribute("creator", "UniGpx")));

    /// <summary>
    /// Writes the document in the library's layout, over whatever the path held.
    /// </summary>
    public void Save(string path)
    {
        File.WriteAllBytes(path, ToBytes());
        IsFormatted = true;
    }

    /// <summary>
    /// The bytes Save writes. The document itself is left as it is, so that the elements the
    /// mappers hold stay the document's own.
    /// </summary>
    public byte[] ToBytes()
    {
        // The copy constructor copies the whole tree, so LayOut rewrites only the copy. Dropping
        // the declaration keeps the read file's encoding and standalone settings out of the
        // output; the writer starts the document from its own settings.
        var copy = new XDocument(Xml) { Declaration = null };
        LayOut(copy.Root!);

        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Replace,
        };
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before the closing newline is added and the
        // bytes are taken.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            copy.Save(writer);
        }
        stream.WriteByte((byte)'\n');
        return stream.ToArray();
    }

    // ---- the layout ----

    /// <summary>
    /// Where each child goes, per parent, in the GPX 1.1 schema's order. Anything else
    /// follows, in the order it came.
    /// </summary>
    static readonly Dictionary<string, string[]> Order = new()
    {
        ["gpx"] = ["metadata", "wpt", "rte", "trk", "extensions"],
        ["metadata"] = ["name", "desc", "author", "copyright", "link", "time", "keywords", "bounds", "extensions"],
        ["wpt"] = Point,
        ["rtept"] = Point,
        ["trkpt"] = Point,
        ["rte"] = ["name", "cmt", "desc", "src", "link", "number", "type", "extensions", "rtept"],
        ["trk"] = ["name", "cmt", "desc", "src", "link", "number", "type", "extensions", "trkseg"],
        ["trkseg"] = ["trkpt", "extensions"],
        ["author"] = ["name", "email", "link"],
        ["copyright"] = ["year", "license"],
        ["link"] = ["text", "type"],
    };

    /// <summary>
    /// This is a property rather than a field because a static field declared below Order would
    /// still be null when Order's initialiser runs.
    /// </summary>
    static string[] Point => ["ele", "time", "magvar", "geoidheight", "name", "cmt", "desc", "src", "link",
                              "sym", "type", "fix", "sat", "hdop", "vdop", "pdop", "ageofdgpsdata", "dgpsid",
                              "extensions"];

    static void LayOut(XElement root)
    {
        //
        // Every namespace is declared once, on the root, so that no point repeats it.
        //
        foreach (var declared in root.Descendants().SelectMany(e => e.Attributes()).Where(a => a.IsNamespaceDeclaration).ToList())
        {
            if (declared.Name.Namespace == XNamespace.None)
            {
                if (root.GetDefaultNamespace().NamespaceName == declared.Value) declared.Remove();
                continue;
            }
            if (root.GetNamespaceOfPrefix(declared.Name.LocalName) is not { } atRoot)
            {
                root.Add(new XAttribute(declared.Name, declared.Value));
            }
            else if (atRoot.NamespaceName != declared.Value)
            {
                continue;
            }
            declared.Remove();
        }
        root.SetAttributeValue("xmlns", root.Name.NamespaceName);
        // Without a declaration the writer would make up a prefix for the program's own elements;
        // declaring it here keeps the prefix ug.
        if (root.Descendants().Any(e => e.Name.Namespace == Ours) && root.GetPrefixOfNamespace(Ours) is null)
        {
            root.Add(new XAttribute(XNamespace.Xmlns + "ug", Ours.NamespaceName));
        }
        // Root attributes go xmlns, version, creator, other namespace declarations, then the rest,
        // such as xsi:schemaLocation. OrderBy is stable, so each group keeps its order.
        root.ReplaceAttributes(root.Attributes().OrderBy(a => a.Name == "xmlns" ? 0
                                                            : a.Name == "version" ? 1
                                                            : a.Name == "creator" ? 2
                                                            : a.IsNamespaceDeclaration ? 3
                                                            : 4).ToList());

        // Only GPX 1.1 elements are rewritten, so a time or ele in another namespace keeps its
        // text. The list is taken first because Sort replaces children during the walk.
        foreach (var element in root.DescendantsAndSelf().Where(e => e.Name.Namespace == Gpx11).ToList())
        {
            if (Order.TryGetValue(element.Name.LocalName, out var order))
            {
                Sort(element, order);
            }
            switch (element.Name.LocalName)
            {
                case "wpt" or "rtept" or "trkpt":
                    element.ReplaceAttributes(element.Attributes().OrderBy(a => a.Name == "lat" ? 0 : a.Name == "lon" ? 1 : 2).ToList());
                    Degrees(element.Attribute("lat"));
                    Degrees(element.Attribute("lon"));
                    break;
                case "bounds":
                    foreach (var bound in element.Attributes()) Degrees(bound);
                    break;
                // A value that does not parse as a number or a time is left as written. Heights
                // keep one decimal, so 123.456 becomes 123.5; degrees keep seven, so 47.12345678
                // becomes 47.1234568.
                case "ele" when Number(element.Value) is { } metres:
                    element.Value = Metres(metres);
                    break;
                case "time" when Time(element.Value) is { } when:
                    element.Value = Time(when);
                    break;
            }
        }
    }

    /// <summary>
    /// Puts an element's children in the schema's order, each comment staying with the
    /// element it stood before.
    /// </summary>
    static void Sort(XElement parent, string[] order)
    {
        // Ranks are given from the last node back. A comment or other non-element node takes the
        // rank of the element after it, so it moves with that element. Nodes after the last
        // element rank int.MaxValue and stay at the end. For trkseg, [extensions, comment, trkpt]
        // ranks [1, 0, 0] and becomes [comment, trkpt, extensions].
        var nodes = parent.Nodes().ToList();
        var rank = new int[nodes.Count];
        var next = int.MaxValue;
        for (var i = nodes.Count - 1; i >= 0; i--)
        {
            if (nodes[i] is XElement child)
            {
                // A child the order does not list, or one in another namespace, ranks
                // order.Length, which puts it after every listed child. OrderBy is stable, so such
                // children keep the order they came in.
                var at = child.Name.Namespace == Gpx11 ? Array.IndexOf(order, child.Name.LocalName) : -1;
                next = at < 0 ? order.Length : at;
            }
            rank[i] = next;
        }
        var sorted = nodes.Select((node, i) => (node, rank: rank[i])).OrderBy(n => n.rank).Select(n => n.node).ToList();
        if (!sorted.SequenceEqual(nodes))
        {
            parent.ReplaceNodes(sorted);
        }
    }

    static void Degrees(XAttribute? attribute)
    {
        if (attribute is not null && Number(attribute.Value) is { } degrees)
        {
            attribute.Value = Degrees(degrees);
        }
    }

    // ---- the number formats, shared by everything that writes GPX ----

    internal static string Degrees(double degrees) => degrees.ToString("F7", CultureInfo.InvariantCulture);

    internal static string Metres(double metres) => metres.ToString("F1", CultureInfo.InvariantCulture);

    /// <summary>
    /// Times are written to the millisecond at most, without trailing zeros, and with no fraction
    /// at all for whole seconds. ToUniversalTime takes a DateTime of unspecified kind as local
    /// time.
    /// </summary>
    internal static string Time(DateTime when) =>
        when.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.FFF'Z'", CultureInfo.InvariantCulture);

    internal static double? Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// A time without a zone is taken as UTC, and one with an offset is turned into UTC.
    /// </summary>
    internal static DateTime? Time(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
                          DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
            ? when : null;

    // ---- GPX 1.0 ----

    /// <summary>
    /// A GPX 1.0 document turned into 1.1 where it was read: the header goes into metadata,
    /// url and urlname become a link, and whatever 1.1 has no place for - a point's course
    /// and speed, other programs' elements - goes into the extensions, so nothing is lost.
    /// </summary>
    static void Upgrade(XElement root)
    {
        foreach (var element in root.DescendantsAndSelf().Where(e => e.Name.Namespace == Gpx10))
        {
            element.Name = Gpx11 + element.Name.LocalName;
        }
        root.SetAttributeValue("version", "1.1");
        foreach (var declaration in root.Attributes().Where(a => a.IsNamespaceDeclaration && a.Value == Gpx10.NamespaceName).ToList())
        {
            declaration.Value = Gpx11.NamespaceName;
        }
        if (root.Attribute(Xsi + "schemaLocation") is { } location)
        {
            location.Value = "http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd";
        }

        var metadata = new XElement(Gpx11 + "metadata");
        foreach (var header in root.Elements().Where(e => e.Name.Namespace == Gpx11 &&
                     e.Name.LocalName is "name" or "desc" or "author" or "email" or "url" or "urlname"
                                      or "time" or "keywords" or "bounds").ToList())
        {
            header.Remove();
            metadata.Add(header);
        }
        if (metadata.Element(Gpx11 + "author") is { } author)
        {
            author.ReplaceNodes(new XElement(Gpx11 + "name", author.Value));
        }
        if (metadata.Element(Gpx11 + "email") is { } email)
        {
            // The address is split at the first '@', so "a@b@c" gives id "a" and domain "b@c". An
            // address without '@' has no 1.1 form and is not kept.
            var parts = email.Value.Split('@', 2);
            email.Remove();
            if (parts.Length == 2)
            {
                if (metadata.Element(Gpx11 + "author") is not { } named)
                {
                    metadata.Add(named = new XElement(Gpx11 + "author"));
                }
                named.Add(new XElement(Gpx11 + "email", new XAttribute("id", parts[0]), new XAttribute("domain", parts[1])));
            }
        }
        if (metadata.HasElements)
        {
            root.AddFirst(metadata);
        }

        foreach (var element in root.DescendantsAndSelf()
                                    .Where(e => e.Name.Namespace == Gpx11 && e.Name.LocalName is "gpx" or "metadata" or "wpt" or "rte" or "rtept" or "trk" or "trkpt")
                                    .ToList())
        {
            Link(element);
            var homeless = element.Elements().Where(e => e.Name.Namespace != Gpx11
                                                      || (e.Name.LocalName is "course" or "speed" && element.Name.LocalName == "trkpt"))
                                  .ToList();
            if (homeless.Count == 0) continue;
            homeless.ForEach(e => e.Remove());
            // Course and speed go back to the 1.0 namespace because a 1.1 extensions element holds
            // only elements of other namespaces.
            foreach (var e in homeless.Where(e => e.Name.Namespace == Gpx11)) e.Name = Gpx10 + e.Name.LocalName;
            var extensions = element.Element(Gpx11 + "extensions");
            if (extensions is null) element.Add(extensions = new XElement(Gpx11 + "extensions"));
            extensions.Add(homeless);
        }
        if (root.Descendants().Any(e => e.Name.Namespace == Gpx10))
        {
            root.Add(new XAttribute(XNamespace.Xmlns + "gpx10", Gpx10.NamespaceName));
        }
    }

    static void Link(XElement element)
    {
        var url = element.Element(Gpx11 + "url");
        var text = element.Element(Gpx11 + "urlname");
        url?.Remove();
        text?.Remove();
        // A urlname without a url is removed with nothing to carry it. A url without a urlname
        // becomes a link with no text.
        if (url is not null)
        {
            element.Add(new XElement(Gpx11 + "link", new XAttribute("href", url.Value),
                                     text is null ? null : new XElement(Gpx11 + "text", text.Value)));
        }
    }
}
