using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// Elements found by their local name alone: GPX 1.0, GPX 1.1 and KML each put theirs in a
/// namespace of their own, and what reads them does not care which.
/// </summary>
public static class LocalNames
{
    public static IEnumerable<XElement> Children(this XElement element, string name) =>
        element.Elements().Where(e => e.Name.LocalName == name);

    public static XElement? Child(this XElement element, string name) =>
        element.Children(name).FirstOrDefault();

    /// <summary>
    /// Gives a GPX element's child the value, making the child where there is none; a null
    /// value takes the child away.
    /// </summary>
    internal static void Set(this XElement element, string name, string? value)
    {
        var child = element.Child(name);
        if (value is null) child?.Remove();
        else if (child is null) element.Add(new XElement(GpxDocument.Gpx11 + name, value));
        else child.Value = value;
    }
}
