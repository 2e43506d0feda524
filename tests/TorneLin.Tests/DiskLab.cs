namespace TorneLin.Tests;

/// <summary>
/// A temp folder made the current directory and the WMI stand-in's data folder: disk image files
/// named \\.\PhysicalDriveN stand in for disks, and Win32_DiskDrive.json lists them.
/// </summary>
internal sealed class DiskLab : IDisposable
{
    private readonly string _savedDirectory = Directory.GetCurrentDirectory();
    private readonly string? _savedWmiDataDir = Environment.GetEnvironmentVariable("WMI_DATA_DIR");
    private readonly List<string> _disks = [];

    public DiskLab()
    {
        Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tornelin-tests", Guid.NewGuid().ToString("N"))).FullName;
        Directory.SetCurrentDirectory(Path);
        Environment.SetEnvironmentVariable("WMI_DATA_DIR", Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string DiskPath(int number) => Combine(@"\\.\PhysicalDrive" + number);

    /// <summary>
    /// Writes disk N with random bytes, or zeros when blank, and lists it for WMI.
    /// </summary>
    public byte[] CreateDisk(int number, int size, bool blank = false)
    {
        var bytes = new byte[size];
        if (!blank) Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(DiskPath(number), bytes);
        _disks.Add($$"""{ "Index": {{number}}, "Size": {{size}} }""");
        File.WriteAllText(Combine("Win32_DiskDrive.json"), "[" + string.Join(",", _disks) + "]");
        return bytes;
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_savedDirectory);
        Environment.SetEnvironmentVariable("WMI_DATA_DIR", _savedWmiDataDir);
        Directory.Delete(Path, recursive: true);
    }
}
