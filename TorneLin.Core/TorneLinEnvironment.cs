using Microsoft.Win32;

namespace TorneLin.Core;

public static class TorneLinEnvironment
{
    /// <summary>
    /// Windows PE runs from the X: RAM drive and marks itself with the MiniNT registry key; either
    /// sign is enough.
    /// </summary>
    public static bool IsRunningInWinPE()
    {
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        if (string.Equals(systemDrive?.Trim(), "X:", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!OperatingSystem.IsWindows())
            return false;

        using var miniNt = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
        return miniNt != null;
    }
}
