/*
 * Checks DriverService.GetInstalledDrivers against rows it reads from a Win32_PnPSignedDriver.json
 * written into a DiskLab folder.
 */
using TorneLin.Drivers;

namespace TorneLin.Tests;

/// <summary>
/// DiskLab changes the current directory and WMI_DATA_DIR, so this test runs in the non-parallel
/// collection.
/// </summary>
[Collection(SharedEnvironment.Name)]
public sealed class DriverServiceTests
{
    [Fact]
    public void GetInstalledDrivers_SkipsDriversWithoutInf_AndTrimsTheValues()
    {
        using var lab = new DiskLab();
        // Four rows: one with padded values, one with a blank INF, one with a null INF, and one
        // missing most properties.
        File.WriteAllText(lab.Combine("Win32_PnPSignedDriver.json"), """
            [
              { "DeviceName": " Carte réseau ", "Manufacturer": "Intel ", "DeviceClass": "NET", "DriverVersion": "12.19.2.45", "InfName": " oem12.inf " },
              { "DeviceName": "Volume", "Manufacturer": "Microsoft", "DeviceClass": "VOLUME", "DriverVersion": "10.0", "InfName": "  " },
              { "DeviceName": "Sans INF", "InfName": null },
              { "DeviceName": "Souris", "InfName": "msmouse.inf" }
            ]
            """);

        var drivers = DriverService.GetInstalledDrivers();

        // The blank and null INF rows are dropped, and the order of the remaining rows is kept.
        Assert.Equal(["oem12.inf", "msmouse.inf"], drivers.Select(driver => driver.InfName));
        Assert.Equal(("Carte réseau", "Intel", "NET", "12.19.2.45"), (drivers[0].Name, drivers[0].Manufacturer, drivers[0].DeviceClass, drivers[0].Version));
        // A property absent from the JSON comes back as an empty string.
        Assert.Equal("", drivers[1].Manufacturer);
    }
}
