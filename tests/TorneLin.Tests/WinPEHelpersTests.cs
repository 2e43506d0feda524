/*
 * Checks that WinPEHelpers reports WinPE and picks its default folders from the SystemDrive
 * variable. Each test saves the variable, changes it, and puts it back in finally, inside the
 * non-parallel collection.
 */
using TorneLin.WinPE;

namespace TorneLin.Tests;

[Collection(SharedEnvironment.Name)]
public sealed class WinPEHelpersTests
{
    [Fact]
    public void InsideWinPE_WorksFromTheRamDrive()
    {
        var saved = Environment.GetEnvironmentVariable("SystemDrive");
        try
        {
            // SystemDrive set to X: is expected to be enough on its own for IsWinPE to be true.
            Environment.SetEnvironmentVariable("SystemDrive", "X:");

            Assert.True(WinPEHelpers.IsWinPE);
            Assert.Equal(@"X:\TorneLin", WinPEHelpers.GetDefaultWorkFolder());
            // Only the end of the backup path is checked, so its root may vary from machine to
            // machine.
            Assert.EndsWith("TorneLin_Sauvegardes", WinPEHelpers.GetDefaultBackupFolder());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SystemDrive", saved);
        }
    }

    [Fact]
    public void OutsideWinPE_UsesTheUsualFolders()
    {
        var saved = Environment.GetEnvironmentVariable("SystemDrive");
        try
        {
            // Off Windows, null removes the variable altogether rather than setting a drive.
            Environment.SetEnvironmentVariable("SystemDrive", OperatingSystem.IsWindows() ? "C:" : null);

            Assert.False(WinPEHelpers.IsWinPE);
            // Outside WinPE, the work folder sits under the common application data folder and the
            // backups under the user's documents folder.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorneLin"), WinPEHelpers.GetDefaultWorkFolder());
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorneLin_Sauvegardes"), WinPEHelpers.GetDefaultBackupFolder());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SystemDrive", saved);
        }
    }
}
