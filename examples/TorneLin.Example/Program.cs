/*
 * Command-line front end to TorneLinBackupEngine, DriverService and WinPEHelpers. The arguments
 * are matched against one list pattern per command. Each command writes its result to the console
 * and returns 0. Arguments that match no pattern print Usage to the error stream and return 1. Any
 * exception prints its message and returns 1.
 */
using TorneLin.Backup;
using TorneLin.Drivers;
using TorneLin.WinPE;

const string Usage = """
    Utilisation :
      backup <disque> <image> [incremental]
      restore <image ou chaîne> <disque>
      verify <image>
      info <image ou chaîne>
      chain <chaîne> <image complète> [image incrémentielle...]
      drivers
      winpe
    """;

// One engine and one console progress printer serve every command.
var engine = new TorneLinBackupEngine();
var progress = new ConsoleProgress();
try
{
    switch (args)
    {
        // The only extra argument allowed is "incremental"; for example, "backup 0 a.otimg full"
        // falls through to Usage.
        case ["backup", var disk, var image, .. var rest] when rest is [] or ["incremental"]:
            var incremental = rest.Length == 1;
            var log = new BackupOperationLog(image, incremental ? "Sauvegarde incrémentielle" : "Sauvegarde complète");
            // The disk is passed as typed, and the compression name is the fixed string "Rapide".
            // With CancellationToken.None the backup runs to the end.
            engine.CreateBackup(disk, image, incremental, "Rapide", progress, CancellationToken.None, log);
            Console.WriteLine("Image écrite : " + image);
            Console.WriteLine("Journal : " + log.Path);
            break;
        case ["restore", var source, var disk]:
            // Restore is the only command that is awaited.
            await engine.RestoreChainAsync(source, disk, progress);
            Console.WriteLine("Disque " + disk + " restauré.");
            break;
        case ["verify", var image]:
            Console.Write(engine.VerifyImage(image));
            break;
        case ["info", var source]:
            Console.Write(engine.GetImageInfo(source));
            break;
        // A chain may list zero incremental images after the full one.
        case ["chain", var chain, var full, .. var incrementals]:
            engine.CreateChain(chain, full, incrementals);
            Console.WriteLine("Chaîne écrite : " + chain);
            break;
        case ["drivers"]:
            foreach (var driver in DriverService.GetInstalledDrivers())
                Console.WriteLine($"{driver.Name} | {driver.Manufacturer} | {driver.DeviceClass} | {driver.Version} | {driver.InfName}");
            break;
        case ["winpe"]:
            Console.WriteLine("WinPE : " + (WinPEHelpers.IsWinPE ? "oui" : "non"));
            Console.WriteLine("Dossier de travail : " + WinPEHelpers.GetDefaultWorkFolder());
            Console.WriteLine("Dossier des sauvegardes : " + WinPEHelpers.GetDefaultBackupFolder());
            break;
        default:
            Console.Error.WriteLine(Usage);
            // This return skips the 0 below, so the exit code tells a script that the arguments
            // were refused.
            return 1;
    }

    return 0;
}
catch (Exception error)
{
    // Any failure in any command ends up here, and only its message is printed.
    Console.Error.WriteLine("ERREUR : " + error.Message);
    return 1;
}

/// <summary>
/// Prints each report as it comes, in order, on the engine's own thread.
/// </summary>
internal sealed class ConsoleProgress : IProgress<BackupProgress>
{
    /// <summary>
    /// The percentage is padded to three characters, so 7 prints as "  7 %".
    /// </summary>
    public void Report(BackupProgress value) => Console.WriteLine($"{value.Percent,3} % {value.Message}");
}
