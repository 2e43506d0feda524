/*
 * Queries WMI's Win32_PnPSignedDriver class and turns each signed Plug and Play driver entry that
 * names an INF file into a DriverInfoItem. Nothing is cached, so each call runs the query again
 * and builds a new list.
 */
using System.Management;

namespace TorneLin.Drivers;

/// <summary>
/// Service utilisant WMI (System.Management) pour les interactions avec Windows
/// </summary>
public static class DriverService
{
    /// <summary>
    /// Drivers installés via WMI Win32_PnPSignedDriver — API .NET native
    /// </summary>
    public static List<DriverInfoItem> GetInstalledDrivers()
    {
        var drivers = new List<DriverInfoItem>();

        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceName, Manufacturer, DeviceClass, DriverVersion, InfName FROM Win32_PnPSignedDriver");

        foreach (ManagementObject obj in searcher.Get())
        {
            // An entry whose InfName is null, empty or only whitespace is skipped. Any other
            // missing property becomes an empty string.
            var infName = obj["InfName"]?.ToString()?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(infName))
            {
                drivers.Add(new DriverInfoItem
                {
                    Name         = obj["DeviceName"]?.ToString()?.Trim()   ?? "",
                    Manufacturer = obj["Manufacturer"]?.ToString()?.Trim() ?? "",
                    DeviceClass  = obj["DeviceClass"]?.ToString()?.Trim()  ?? "",
                    InfName      = infName,
                    Version      = obj["DriverVersion"]?.ToString()?.Trim() ?? "",
                });
            }
        }

        // The list can be empty, and entries are not de-duplicated.
        return drivers;
    }
}
