namespace TorneLin.Drivers;

/// <summary>
/// One installed driver as DriverService reads it from WMI; fields are never null.
/// </summary>
public sealed class DriverInfoItem
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string DeviceClass { get; set; } = "";
    public string InfName { get; set; } = "";
    public string Version { get; set; } = "";
}
