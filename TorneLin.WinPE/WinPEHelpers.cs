/*
 * Chooses default work and backup folders: fixed X: drive paths under WinPE, and machine-wide or
 * user profile folders otherwise.
 */
using TorneLin.Core;

namespace TorneLin.WinPE;

public static class WinPEHelpers
{
    /// <summary>
    /// Re-evaluated on every access; nothing is cached.
    /// </summary>
    public static bool IsWinPE => TorneLinEnvironment.IsRunningInWinPE();

    public static string GetDefaultWorkFolder()
    {
        return IsWinPE
            ? @"X:\TorneLin"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorneLin");
    }

    public static string GetDefaultBackupFolder()
    {
        if (IsWinPE)
        {
            // Takes the first ready removable drive that GetDrives lists; if there is none, the
            // null result sends backups to the X: root instead.
            var removable = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Removable)
                .Select(d => d.RootDirectory.FullName)
                .FirstOrDefault();

            return Path.Combine(!string.IsNullOrWhiteSpace(removable) ? removable : @"X:\", "TorneLin_Sauvegardes");
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorneLin_Sauvegardes");
    }
}
