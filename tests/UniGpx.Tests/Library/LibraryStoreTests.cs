/*
 * Lays out a library folder of tracks, a variant, waypoints, a map, and empty, broken, foreign,
 * hidden and left-out files. It then checks how LibraryStore sorts them into kinds, folders and
 * families. The ug:variantOf extension marks a variant, and a track in the same folder without
 * that mark stays on its own.
 */
using GpxTool.Providers.Library;

namespace GpxTool.Tests.Library;

/// <summary>What a library folder the test lays out reads as: kinds, folders, families.</summary>
public sealed class LibraryStoreTests : TempFolder
{
    /// <summary>
    /// Declares the ug prefix on the root element so the variant mark written by Track parses.
    /// </summary>
    private static string Gpx(string body) =>
        $"""<gpx xmlns="http://www.topografix.com/GPX/1/1" xmlns:ug="urn:unigpx:gpx:1" version="1.1" creator="test">{body}</gpx>""";

    /// <summary>
    /// Each track has two points, 1000 and 1100 high, so it reads as 2 points with 100 of ascent.
    /// </summary>
    private static string Track(string name, bool variant = false) =>
        $"""<trk><name>{name}</name>{(variant ? "<extensions><ug:variantOf/></extensions>" : "")}<trkseg><trkpt lat="45" lon="6"><ele>1000</ele></trkpt><trkpt lat="45.01" lon="6"><ele>1100</ele></trkpt></trkseg></trk>""";

    [Fact]
    public void AFolderReadsAsKindsFoldersAndFamilies()
    {
        var spine = Write("Alps/Alps.gpx", Gpx(Track("Alps")));
        var variant = Write("Alps/Alps_variant.gpx", Gpx(Track("Alps variant", variant: true)));
        var beside = Write("Alps/Beside.gpx", Gpx(Track("Beside")));
        var plain = Write("Plain.gpx", Gpx(Track("Plain") + Track("Second")));
        Write("Huts.gpx", Gpx("""<wpt lat="45" lon="6"><name>Hut</name></wpt>"""));
        Write("Atlas.mbtiles", "sqlite");
        Write("Nothing.gpx", "");
        Write("Broken.gpx", "<gpx");
        Write("notes.txt", "not the library's");
        Write(".git/kept.gpx", Gpx(Track("hidden")));
        Write("Device/Maps/map.gpx", Gpx(Track("left out")));
        Directory.CreateDirectory(Path.Combine(Folder, "Empty"));

        // The leave-out path is relative to the library. It drops map.gpx, though Device still
        // lists as a folder, while .git appears neither as a folder nor as a file.
        using var store = new LibraryStore(Folder, watch: false, leaveOut: [Path.Combine("Device", "Maps")]);

        Assert.Equal(["Alps", "Device", "Empty"], store.Folders);
        // The expected order puts the Alps folder's files before the root's, each group by name.
        // notes.txt, the .git file and the left-out map are absent; the empty file reads as Empty
        // and the cut-off one as Unreadable.
        Assert.Equal(
            [("Alps", LibraryFileKind.Track), ("Alps_variant", LibraryFileKind.Track), ("Beside", LibraryFileKind.Track),
             ("Atlas", LibraryFileKind.Map), ("Broken", LibraryFileKind.Unreadable), ("Huts", LibraryFileKind.Waypoints),
             ("Nothing", LibraryFileKind.Empty), ("Plain", LibraryFileKind.Track)],
            store.Files.Select(f => (f.Name, f.Kind)));
        Assert.NotNull(store.Files.Single(f => f.Name == "Broken").Problem);

        var read = store.Files.Single(f => f.Name == "Plain");
        // Plain sits at the root, so its folder is the empty string, and its two trk elements make
        // it compound.
        Assert.Equal(("", "Plain.gpx", true, false, 2), (read.Folder, read.RelativePath, read.IsCompound, read.IsFormatted, read.Tracks.Count));
        Assert.Equal((2, 100d), (read.Tracks[0].Points, read.Tracks[0].Figures.Ascent));

        // A spine brings its variants, and so does a variant; a plain track in the family's folder stays alone.
        Assert.Equal(spine, store.SpineOf("Alps")?.Path);
        Assert.Null(store.SpineOf("Empty"));
        Assert.Equal([spine, variant], store.FamilyOf(spine).Select(f => f.Path));
        Assert.Equal([spine, variant], store.FamilyOf(variant).Select(f => f.Path));
        Assert.Equal([beside], store.FamilyOf(beside).Select(f => f.Path));
        Assert.Equal([plain], store.FamilyOf(plain).Select(f => f.Path));
        // A path with no library entry gives an empty family, not null.
        Assert.Empty(store.FamilyOf(Path.Combine(Folder, "notes.txt")));
    }
}
