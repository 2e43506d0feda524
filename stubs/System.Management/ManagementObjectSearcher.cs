// Stand-in for the System.Management package (WMI), used where the OS is not Windows, since WMI
// answers only there. It holds just the members that TorneLin calls and answers
// "SELECT ... FROM Class" from Class.json, a JSON array with one object per instance, in the folder
// named by WMI_DATA_DIR (the current directory when unset).
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string query)
    {
        _query = query;
    }

    /// <summary>
    /// No data file means the class has no instances.
    /// </summary>
    public IReadOnlyList<ManagementObject> Get()
    {
        var className = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        var folder = Environment.GetEnvironmentVariable("WMI_DATA_DIR");
        var path = Path.Combine(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder, className + ".json");
        if (!File.Exists(path))
            return [];

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.EnumerateArray().Select(instance => new ManagementObject(instance.Clone())).ToList();
    }

    public void Dispose()
    {
    }
}

public sealed class ManagementObject
{
    private readonly JsonElement _properties;

    internal ManagementObject(JsonElement properties)
    {
        _properties = properties;
    }

    /// <summary>
    /// A JSON string comes back as a string, a number as a long, an absent or null property as null.
    /// </summary>
    public object? this[string propertyName] =>
        !_properties.TryGetProperty(propertyName, out var value) ? null : value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetInt64(),
            _ => null
        };
}
