/*
 * Checks the round trip of a GPX file through the mappers. Points are read, edited, written back
 * into the same GpxDocument and saved, and they come out in a fixed order and format while
 * elements the mappers do not model survive. The tests also cover stored variant marks and routed
 * flags, undoable track removal, GPX 1.0 lifted to 1.1, and waypoint edits. A mapper's Write
 * changes only the document in memory; Save puts it on disk.
 */
using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Tests.Gpx;

public class GpxDocumentTests : TempFolder
{
    /// <summary>
    /// Holds what the writer reorders or reformats: lon before lat, time before ele, desc after the
    /// segment, rte before wpt, a time with an offset, nine decimals, and device extensions.
    /// </summary>
    const string Untidy = """
        <?xml version="1.0" encoding="UTF-8"?>
        <gpx creator="Some device" version="1.1" xmlns="http://www.topografix.com/GPX/1/1"><metadata><name>Outing</name></metadata>
        <trk><trkseg>
           <trkpt lon="7.123456789" lat="46.1"><time>2024-05-01T10:00:00+02:00</time><ele>500</ele>
             <extensions><hr xmlns="urn:device">120</hr></extensions></trkpt>
           <trkpt lat="46.2" lon="7.2"><ele>510</ele><extensions><hr xmlns="urn:device">121</hr></extensions></trkpt>
           <trkpt lat="46.3" lon="7.3"><ele>520</ele><extensions><hr xmlns="urn:device">122</hr></extensions></trkpt>
           <trkpt lat="46.4" lon="7.4"/>
        </trkseg><desc>Along the lake</desc><name>Lake</name></trk>
        <rte><name>Planned</name><rtept lat="46" lon="7"/></rte>
        <wpt lat="46.5" lon="7.5"><name>Hut</name><type>shelter</type></wpt>
        </gpx>
        """;

    [Fact]
    public void AnEditedFileKeepsWhatItCarriesBesidesAndComesBackLaidOut()
    {
        var path = At("lake.gpx");
        File.WriteAllText(path, Untidy);
        var document = GpxDocument.Load(path);
        Assert.False(document.IsFormatted);

        var mapper = new GpxTrackMapper();
        var track = Assert.Single(mapper.Read(document, null));
        Assert.Equal("Lake", track.Track.Name);
        Assert.Equal(4, track.Track.Count);
        // The +02:00 time is read as the same instant, 08:00 UTC.
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero), track.Track[0].Time);

        // The second point moves, the third is given another height, the last goes.
        track.Track.Move(1, 46.25, 7.25);
        track.Track.SetElevation(2, 600);
        track.Track.Delete(Selection.Between(3, 3));
        mapper.Write(track);
        document.Save(path);

        var again = GpxDocument.Load(path);
        Assert.True(again.IsFormatted);
        // Loading the saved file and serialising it again gives identical bytes, so the layout is
        // stable.
        Assert.Equal(File.ReadAllBytes(path), again.ToBytes());
        var text = File.ReadAllText(path);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<gpx xmlns=\"http://www.topografix.com/GPX/1/1\" version=\"1.1\"", text);
        // Coordinates get seven decimals, so 7.123456789 rounds to 7.1234568. Elevation gets one
        // decimal, ele comes before time, times are written in UTC with Z, and each level is
        // indented by two spaces.
        Assert.Contains("\n    <trkseg>\n      <trkpt lat=\"46.1000000\" lon=\"7.1234568\">\n        <ele>500.0</ele>\n        <time>2024-05-01T08:00:00Z</time>", text);
        Assert.True(text.IndexOf("<name>Lake</name>") < text.IndexOf("<desc>Along the lake</desc>"));
        // On save, the top-level order is wpt, rte, trk, whatever order the source had.
        Assert.True(text.IndexOf("<wpt") < text.IndexOf("<rte>") && text.IndexOf("<rte>") < text.IndexOf("<trk>"));
        // The track mapper does not model the metadata, the waypoint's type, the route or the
        // device extensions, yet all of them are kept.
        foreach (var kept in new[] { "<name>Outing</name>", "<type>shelter</type>", "<name>Planned</name>", ">120<", ">121<", ">122<" })
        {
            Assert.Contains(kept, text);
        }

        var read = Assert.Single(mapper.Read(again, null)).Track;
        // Point 3 is deleted, point 1 is moved to 46.25, and point 2 keeps its latitude with the
        // new height of 600.
        Assert.Equal([46.1, 46.25, 46.3], read.Points.Select(p => p.Latitude));
        Assert.Equal(600, read[2].Elevation);
    }

    [Fact]
    public void VariantMarksAndRoutedPointsComeBackAsTheyWereWritten()
    {
        var mapper = new GpxTrackMapper();
        var spine = TrackFile.WriteNew(mapper, At("spine.gpx"), [new TrackPoint(46.123456789, 7.1), new TrackPoint(46.2, 7.2)]);
        var spinePoint = mapper.Read(GpxDocument.Load(spine), null)[0].Track[0];
        // The spine point is read back from the file rather than built, so its latitude is the
        // rounded 46.1234568 and the junction matches what the file stores.
        JunctionMark[] junctions = [new(spinePoint.Latitude, spinePoint.Longitude, JunctionEnd.Start, 1), new(46.2, 7.2, JunctionEnd.End, 0)];
        // The first point carries 7 satellites, which are read back below. Only the middle point
        // is routed.
        var written = TrackFile.Write(mapper, spine, "spine_variant",
            [new TrackPoint(46.15, 7.15, 400, null, 7), new TrackPoint(46.16, 7.16, routed: true), new TrackPoint(46.17, 7.17)],
            new VariantMark(junctions));

        var document = GpxDocument.Load(written);
        Assert.True(document.IsFormatted);
        var variant = Assert.Single(mapper.Read(document, null));
        Assert.Equal("spine_variant", variant.Track.Name);
        Assert.Equal(junctions, variant.Track.Variant!.Junctions);
        Assert.Equal([false, true, false], variant.Track.Points.Select(p => p.Routed));
        Assert.Equal(7, variant.Track[0].Satellites);
        Assert.Equal(spinePoint.Latitude, variant.Track.Variant.Junctions[0].Latitude);

        // A variant not yet attached is still one; a track taken out of its family is none.
        variant.Track.Variant = new VariantMark([]);
        variant.Track[1].Routed = false;
        mapper.Write(variant);
        // An empty junction list still reads back as a variant, not as null.
        Assert.Empty(mapper.Read(document, null)[0].Track.Variant!.Junctions);
        variant.Track.Variant = null;
        mapper.Write(variant);
        document.Save(written);
        var plain = mapper.Read(GpxDocument.Load(written), null)[0].Track;
        Assert.Null(plain.Variant);
        Assert.DoesNotContain(plain.Points, p => p.Routed);
        // With no variant and no routed point, no extensions element is written at all.
        Assert.DoesNotContain("extensions", File.ReadAllText(written));
    }

    [Fact]
    public void RemovingATrackIsPutBackWhereItWas()
    {
        var path = At("two.gpx");
        File.WriteAllText(path, """
            <gpx xmlns="http://www.topografix.com/GPX/1/1" version="1.1" creator="x">
            <trk><name>a</name><trkseg><trkpt lat="1" lon="1"/></trkseg></trk>
            <trk><name>b</name><trkseg><trkpt lat="2" lon="2"/></trkseg><trkseg><trkpt lat="3" lon="3"/></trkseg></trk>
            </gpx>
            """);
        var document = GpxDocument.Load(path);
        var before = document.ToBytes();
        var mapper = new GpxTrackMapper();
        var tracks = mapper.Read(document, null);
        Assert.Equal(["a", "b", "b"], tracks.Select(t => t.Track.Name));

        // Remove returns an action that undoes it. tracks[2] is b's second segment, so only that
        // segment goes.
        var first = GpxTrackMapper.Remove(tracks[0]);
        var last = GpxTrackMapper.Remove(tracks[2]);
        Assert.Equal([2.0], mapper.Read(document, null).SelectMany(t => t.Track.Points).Select(p => p.Latitude));
        // The undos run in reverse order of the removals, and each puts its element back where it
        // was.
        last();
        first();
        Assert.Equal(before, document.ToBytes());
    }

    [Fact]
    public void Gpx10IsReadAsGpx11()
    {
        var path = At("old.gpx");
        File.WriteAllText(path, """
            <gpx xmlns="http://www.topografix.com/GPX/1/0" version="1.0" creator="x">
            <name>Old</name><time>2003-01-01T00:00:00Z</time><url>http://example.org</url><urlname>Site</urlname>
            <wpt lat="1" lon="2"><name>Spring</name><desc>Water</desc><sym>Flag</sym></wpt>
            <trk><name>t</name><trkseg><trkpt lat="1" lon="2"><ele>3</ele><speed>1.5</speed></trkpt></trkseg></trk>
            </gpx>
            """);
        var document = GpxDocument.Load(path);
        var text = System.Text.Encoding.UTF8.GetString(document.ToBytes());

        // GPX 1.0's top-level name, url, urlname and time move into metadata, with url and urlname
        // becoming a link with its text.
        Assert.Contains("<metadata>\n    <name>Old</name>\n    <link href=\"http://example.org\">\n      <text>Site</text>\n    </link>\n    <time>", text);
        Assert.Contains("version=\"1.1\"", text);
        Assert.DoesNotContain("GPX/1/0\" version", text);
        // Elements that 1.1 lacks, such as speed, are kept under a gpx10 prefix bound to the 1.0
        // namespace.
        Assert.Contains(" xmlns:gpx10=\"http://www.topografix.com/GPX/1/0\">", text);
        Assert.Contains("<gpx10:speed>1.5</gpx10:speed>", text);
        Assert.Equal(3, new GpxTrackMapper().Read(document, null)[0].Track[0].Elevation);

        var waypoints = new GpxWaypointMapper().Read(document);
        Assert.Equal("Old", waypoints.Collection.Name);
        Assert.Equal(new Waypoint(1, 2, name: "Spring", note: "Water", symbol: "Flag"), waypoints.Collection[0]);
    }

    [Fact]
    public void WaypointsWrittenBackKeepTheirOtherDataThroughAnEdit()
    {
        var path = At("points.gpx");
        File.WriteAllText(path, Untidy);
        var document = GpxDocument.Load(path);
        var mapper = new GpxWaypointMapper();
        var mapped = mapper.Read(document);

        var hut = mapped.Collection[0];
        mapped.Collection.Remove(0);
        // The renamed hut is a copy made with with, and after the write the file still holds its
        // type element.
        mapped.Collection.Insert(0, hut with { Name = "Old hut", Note = "Closed" });
        mapped.Collection.Add(new Waypoint(47, 8, 1200.04, name: "Pass"));
        mapper.Write(mapped);
        // A second Write after the move must update the same element rather than add another one,
        // so the reloaded file holds two waypoints.
        mapped.Collection.Move(1, 47.5, 8.5);
        mapper.Write(mapped);
        document.Save(path);

        var text = File.ReadAllText(path);
        Assert.Contains("<wpt lat=\"46.5000000\" lon=\"7.5000000\">\n    <name>Old hut</name>\n    <desc>Closed</desc>\n    <type>shelter</type>\n  </wpt>\n  <wpt lat=\"47.5000000\" lon=\"8.5000000\">\n    <ele>1200.0</ele>\n    <name>Pass</name>", text);
        Assert.Equal(2, mapper.Read(GpxDocument.Load(path)).Collection.Count);
    }
}
