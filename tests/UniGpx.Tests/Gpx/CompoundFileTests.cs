/*
 * Checks how a GPX file holding several tracks or segments is recognised and split into a new
 * folder beside it, either as one file per segment or as one merged track, and how TrackFile picks
 * names that never replace an existing file or folder. Inputs are written into the TempFolder, and
 * outputs are read back through GpxDocument and the mappers.
 */
using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Tests.Gpx;

public class CompoundFileTests : TempFolder
{
    const string Compound = """
        <gpx xmlns="http://www.topografix.com/GPX/1/1" version="1.1" creator="x">
        <metadata><name>Week</name></metadata>
        <wpt lat="46" lon="7"><name>Start</name></wpt>
        <trk><name>Monday</name><trkseg><trkpt lat="46.00" lon="7"/><trkpt lat="46.01" lon="7"/></trkseg></trk>
        <trk><name>Tues/day</name><desc>Rain</desc>
          <trkseg><trkpt lat="46.02" lon="7"/></trkseg>
          <trkseg><trkpt lat="46.04" lon="7"/><trkpt lat="46.05" lon="7"/></trkseg>
        </trk>
        </gpx>
        """;

    [Fact]
    public void ACompoundIsSeparatedOneFilePerTrackOrMerged()
    {
        var path = At("week.gpx");
        File.WriteAllText(path, Compound);
        var document = GpxDocument.Load(path);
        Assert.True(CompoundFile.Is(document));

        var apart = CompoundFile.Separate(document, path, merge: false);
        Assert.Equal(At("week_parts"), apart.Folder);
        // The slash in Tues/day becomes an underscore. That track's second segment then finds the
        // name taken and gets _2.
        Assert.Equal(["Monday.gpx", "Tues_day.gpx", "Tues_day_2.gpx"], apart.Tracks.Select(Path.GetFileName));
        Assert.Equal("week_waypoints.gpx", Path.GetFileName(apart.Waypoints));
        Assert.Empty(apart.Jumps);
        var tuesday = GpxDocument.Load(apart.Tracks[2]);
        Assert.True(tuesday.IsFormatted);
        Assert.False(CompoundFile.Is(tuesday));
        Assert.Contains("<desc>Rain</desc>", File.ReadAllText(apart.Tracks[2]));
        Assert.Equal(("Tues_day_2", 2), new GpxTrackMapper().Read(tuesday, null).Select(t => (t.Track.Name, t.Track.Count)).Single());
        Assert.Equal("Week", new GpxWaypointMapper().Read(GpxDocument.Load(apart.Waypoints!)).Collection.Name);

        // Joined into one, each gap told in metres; the second goes to a folder of its own.
        var merged = CompoundFile.Separate(document, path, merge: true);
        // week_parts is left over from the first call, so the merged run gets week_parts_2 instead
        // of reusing it.
        Assert.Equal(At("week_parts_2"), merged.Folder);
        var track = Assert.Single(new GpxTrackMapper().Read(GpxDocument.Load(Assert.Single(merged.Tracks)), null)).Track;
        Assert.Equal("week", track.Name);
        Assert.Equal(5, track.Count);
        // A jump is the gap from one segment's last point to the next segment's first point. 46.01
        // to 46.02 is 0.01 degrees of latitude, about 1112 m, and 46.02 to 46.04 is about 2224 m.
        Assert.Equal([1112, 2224], merged.Jumps.Select(j => Math.Round(j)));

        File.WriteAllText(At("one.gpx"), "<gpx xmlns=\"http://www.topografix.com/GPX/1/1\"><wpt lat=\"1\" lon=\"1\"/><trk><trkseg/></trk></gpx>");
        Assert.False(CompoundFile.Is(GpxDocument.Load(At("one.gpx"))));
    }

    [Fact]
    public void NoFileIsEverWrittenOverAndAFreeNameIsFree()
    {
        File.WriteAllText(At("a.gpx"), "");
        Directory.CreateDirectory(At("a_2"));
        File.WriteAllText(At("A_3.kml"), "");
        Directory.CreateDirectory(At("b.old"));
        // a, a_2 and a_3 are taken by a file, a folder, and a file with another extension and
        // case, so the first free name is a_4.
        Assert.Equal("a_4", TrackFile.Free(Folder, "a"));
        Assert.Equal("b", TrackFile.Free(Folder, "b"));
        // A folder named b.old blocks only the full name b.old, not b.
        Assert.Equal("b.old_2", TrackFile.Free(Folder, "b.old"));

        var mapper = new GpxTrackMapper();
        TrackPoint[] points = [new(46, 7)];
        var first = TrackFile.Write(mapper, At("a.gpx"), "a_part", points);
        var second = TrackFile.Write(mapper, At("a.gpx"), "a_part", points, home: At("a_2"));
        var third = TrackFile.Write(mapper, At("a.gpx"), "a_part", points);
        // The second write goes into the home folder it is given. The third finds a_part.gpx
        // already beside a.gpx and adds _2.
        Assert.Equal([At("a_part.gpx"), Path.Combine(At("a_2"), "a_part.gpx"), At("a_part_2.gpx")], [first, second, third]);
        Assert.Equal(At("a (1).gpx"), TrackFile.WriteBytes(At("a.gpx"), "a (1)", [1, 2]));
        Assert.Equal(At("a (1)_2.gpx"), TrackFile.WriteBytes(At("a.gpx"), "a (1)", [3]));

        // a.gpx already exists, so WriteNew must throw and leave the file's empty content as it
        // was.
        Assert.Throws<IOException>(() => TrackFile.WriteNew(mapper, At("a.gpx"), points));
        Assert.Equal("", File.ReadAllText(At("a.gpx")));
    }
}
