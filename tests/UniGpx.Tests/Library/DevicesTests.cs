/*
 * Checks device detection on drive roots laid out in a temporary folder. A drive whose Garmin
 * folder holds a GarminDevice.xml is read into a device named by its model description, and a
 * drive with only a bare Garmin folder yields no device.
 */
using GpxTool.Providers.Library;

namespace GpxTool.Tests.Library;

public sealed class DevicesTests : TempFolder
{
    [Fact]
    public void ADriveThatDescribesItsGpsIsReadByItsDescriptionAndAPlainOneIsNoDevice()
    {
        // Creating Garmin under STICK and taking its parent gives the drive root, so each root
        // holds a Garmin folder.
        var plain = Directory.CreateDirectory(Path.Combine(Folder, "STICK", "Garmin")).Parent!.FullName;
        var described = Directory.CreateDirectory(Path.Combine(Folder, "ETREX", "Garmin")).Parent!.FullName;
        File.WriteAllText(Path.Combine(described, "Garmin", "GarminDevice.xml"), """
            <Device xmlns="http://www.garmin.com/xmlschemas/GarminDevice/v2">
              <Model><Description>eTrex 30</Description></Model>
              <MassStorageMode>
                <DataType><File>
                  <Location><Path>Garmin/GPX</Path><FileExtension>GPX</FileExtension></Location>
                  <TransferDirection>InputOutput</TransferDirection>
                </File></DataType>
                <DataType><File>
                  <Location><Path>Garmin/Activities</Path><FileExtension>FIT</FileExtension></Location>
                  <TransferDirection>OutputFromUnit</TransferDirection>
                </File></DataType>
                <DataType><File>
                  <Location><Path>Garmin/CustomMaps</Path><FileExtension>KMZ</FileExtension></Location>
                  <TransferDirection>InputToUnit</TransferDirection>
                </File></DataType>
              </MassStorageMode>
            </Device>
            """);

        var etrex = Assert.Single(Devices.On([plain, described]));

        // The send root is the GPX entry's location under the drive root. LeaveOut holds only
        // CustomMaps, the location declared InputToUnit, and OwnFormats lists every declared
        // extension lower-cased, in document order.
        Assert.Equal(("eTrex 30", Path.Combine(described, "Garmin", "GPX")), (etrex.Name, etrex.SendRoot));
        Assert.Equal(["CustomMaps"], etrex.Profile.LeaveOut);
        Assert.Equal(["gpx", "fit", "kmz"], etrex.Profile.OwnFormats);
    }
}
