/*
 * Checks that files in other formats load as GPX documents and read through the same track and
 * waypoint mappers as GPX. The formats are KML, zipped KMZ, OziExplorer waypoint files and Garmin
 * FIT activities, each built here line by line or byte by byte. ForeignFormats.Of names the format
 * of a path from its extension, regardless of case, and returns null for .gpx.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Tests.Gpx;

public class ForeignFormatsTests : TempFolder
{
    /// <summary>
    /// The two LineStrings in one MultiGeometry make two tracks that share the placemark's name.
    /// Only the first has an altitude mode, and the second's zero heights come back as no
    /// elevation.
    /// </summary>
    const string Kml = """
        <kml xmlns="http://www.opengis.net/kml/2.2" xmlns:gx="http://www.google.com/kml/ext/2.2"><Document><name>Trip</name>
          <Placemark><name>Summit</name><description>View</description><Point><coordinates>8.5,46.5,3000</coordinates></Point></Placemark>
          <Folder><Placemark><name>Climb</name><MultiGeometry>
            <LineString><altitudeMode>absolute</altitudeMode><coordinates>8.1,46.1,1000 8.2,46.2,1100</coordinates></LineString>
            <LineString><coordinates>
              8.3,46.3,0
              8.4,46.4,0
            </coordinates></LineString>
          </MultiGeometry></Placemark></Folder>
          <Placemark><name>Logged</name><gx:Track><altitudeMode>absolute</altitudeMode><when>2024-01-01T10:00:00Z</when>
            <gx:coord>9 47 500</gx:coord></gx:Track></Placemark>
        </Document></kml>
        """;

    [Fact]
    public void KmlAndKmzAreReadIntoGpx()
    {
        File.WriteAllText(At("trip.kml"), Kml);
        // The KMZ is a zip whose one entry is the same KML, so both loads must give the same
        // result.
        using (var zip = ZipFile.Open(At("trip.kmz"), ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry("doc.kml").Open()))
        {
            entry.Write(Kml);
        }

        foreach (var name in new[] { "trip.kml", "trip.kmz" })
        {
            var document = GpxDocument.Load(At(name));
            Assert.False(document.IsFormatted);
            var tracks = new GpxTrackMapper().Read(document, null);
            Assert.Equal(["Climb", "Climb", "Logged"], tracks.Select(t => t.Track.Name));
            Assert.Equal([1000, 1100], tracks[0].Track.Points.Select(p => p.Elevation ?? 0));
            // For the second Climb track, this checks its first point's latitude, its second
            // point's longitude, and its first point's missing height.
            Assert.Equal((46.3, 8.4, (double?)null), (tracks[1].Track[0].Latitude, tracks[1].Track[1].Longitude, tracks[1].Track[0].Elevation));
            Assert.Equal(new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero), tracks[2].Track[0].Time);
            var waypoints = new GpxWaypointMapper().Read(document).Collection;
            Assert.Equal("Trip", waypoints.Name);
            Assert.Equal(new Waypoint(46.5, 8.5, name: "Summit", note: "View"), Assert.Single(waypoints.Waypoints));
        }
    }

    [Fact]
    public void OziExplorerWaypointsAreRead()
    {
        // The file is written as Latin-1. The Ñ inside the name and the note is expected back as a
        // comma.
        File.WriteAllLines(At("camp.wpt"),
        [
            "OziExplorer Waypoint File Version 1.1", "WGS 84", "Reserved 2", "garmin",
            "   1,Camp\u00D1 north,  46.500000,   8.250000,45000.5, 0, 1, 3, 0, 65535,Near the\u00D1 lake, 0, 0, 0,   3280.84, 6, 0,17",
            "   2,Spring,  46.600000,   8.350000,,0,1,3,0,65535,,0,0,0,-777,6,0,17",
        ], Encoding.Latin1);

        var waypoints = new GpxWaypointMapper().Read(GpxDocument.Load(At("camp.wpt"))).Collection;

        Assert.Equal(2, waypoints.Count);
        Assert.Equal(("Camp, north", "Near the, lake", 46.5, 8.25), (waypoints[0].Name, waypoints[0].Note, waypoints[0].Latitude, waypoints[0].Longitude));
        // The elevation column 3280.84 is read as feet: 3280.84 × 0.3048 is about 1000 m.
        Assert.Equal(1000, waypoints[0].Elevation!.Value, 2);
        // The time column counts days from the epoch built here, with fractions, so .5 adds half a
        // day.
        Assert.Equal(new DateTimeOffset(1899, 12, 30, 0, 0, 0, TimeSpan.Zero).AddDays(45000.5), waypoints[0].Time);
        // An empty time field and the elevation -777 leave Spring with no time and no height.
        Assert.Equal(new Waypoint(46.6, 8.35, name: "Spring"), waypoints[1]);

        File.WriteAllLines(At("other.wpt"), ["OziExplorer Waypoint File Version 1.1", "Potsdam Rauenberg DHDN", "Reserved 2", "garmin"]);
        // A datum line naming anything other than WGS 84 makes the load fail.
        Assert.Throws<InvalidDataException>(() => GpxDocument.Load(At("other.wpt")));
    }

    [Fact]
    public void AFitActivitysRecordsBecomeATrack()
    {
        const uint start = 1_000_000_000;
        var body = new List<byte>();
        // Local 0: a record with its timestamp, position and altitude; local 1: one without a
        // timestamp, for the compressed headers; local 2: a message of another kind, stepped over.
        body.AddRange([0x40, 0, 0, 20, 0, 4, 253, 4, 0x86, 0, 4, 0x85, 1, 4, 0x85, 2, 2, 0x84]);
        body.AddRange([0x41, 0, 0, 20, 0, 3, 0, 4, 0x85, 1, 4, 0x85, 2, 2, 0x84]);
        body.AddRange([0x42, 0, 0, 0, 0, 1, 4, 4, 0x86]);
        body.Add(0x02); body.AddRange(Bytes(123u));
        // Semicircles(45) is 45 × 2147483648 / 180 = 536870912. The 3750 stored as altitude is
        // expected back as 250 m.
        body.Add(0x00); body.AddRange([.. Bytes(start), .. Bytes(Semicircles(45)), .. Bytes(Semicircles(7.5)), .. Bytes((ushort)3750)]);
        // This record has no timestamp field of its own. The assertions expect it at start + 5,
        // and its 0xFFFF altitude as no elevation.
        body.Add(0x80 | 0x20 | 5); body.AddRange([.. Bytes(Semicircles(45.001)), .. Bytes(Semicircles(7.501)), .. Bytes((ushort)0xFFFF)]);
        // Its position fields hold int.MaxValue, and the track keeps only two points, so this
        // record is left out.
        body.Add(0x00); body.AddRange([.. Bytes(start + 10), .. Bytes(int.MaxValue), .. Bytes(int.MaxValue), .. Bytes((ushort)3750)]);

        // The header carries the body's length and the .FIT tag, and two zero bytes follow the
        // body in the file.
        byte[] header = [14, 0x10, 0x54, 0x08, .. Bytes((uint)body.Count), .. ".FIT"u8, 0, 0];
        File.WriteAllBytes(At("ride.fit"), [.. header, .. body, 0, 0]);

        var track = Assert.Single(new GpxTrackMapper().Read(GpxDocument.Load(At("ride.fit")), null)).Track;
        var epoch = new DateTimeOffset(1989, 12, 31, 0, 0, 0, TimeSpan.Zero);

        // A FIT track is named after its file.
        Assert.Equal("ride", track.Name);
        Assert.Equal(2, track.Count);
        Assert.Equal((45, 7.5, 250, epoch.AddSeconds(start)), (track[0].Latitude, track[0].Longitude, track[0].Elevation!.Value, track[0].Time!.Value));
        Assert.Equal((45.001, 7.501, null, epoch.AddSeconds(start + 5)), (track[1].Latitude, track[1].Longitude, track[1].Elevation, track[1].Time!.Value));
        Assert.Equal("Garmin FIT", ForeignFormats.Of(At("ride.FIT"))?.Name);
        Assert.Null(ForeignFormats.Of(At("ride.gpx")));
    }

    /// <summary>
    /// Converts degrees to the signed 32-bit units FIT stores positions in, where 180 degrees is
    /// 2^31.
    /// </summary>
    static int Semicircles(double degrees) => (int)Math.Round(degrees * 2147483648.0 / 180);

    static byte[] Bytes(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); return b; }

    static byte[] Bytes(int value) => Bytes(unchecked((uint)value));

    static byte[] Bytes(ushort value) => [(byte)value, (byte)(value >> 8)];
}
