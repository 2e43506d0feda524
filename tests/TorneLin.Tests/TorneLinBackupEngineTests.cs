/*
 * Runs TorneLinBackupEngine end to end on disk files created by DiskLab. The tests cover a full
 * backup and restore, an incremental backup restored through a chain, incrementals refused without
 * a matching index, image verification, and a disk not listed by WMI. Each test builds its own lab
 * and disposes it at the end.
 */
using System.IO.Compression;
using TorneLin.Backup;

namespace TorneLin.Tests;

[Collection(SharedEnvironment.Name)]
public sealed class TorneLinBackupEngineTests
{
    // Three blocks, the last one short.
    private const int DiskSize = 10_000;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own engine. With
    /// 4096-byte blocks, a 10 000-byte disk splits into 4096 + 4096 + 1808 bytes.
    /// </summary>
    private readonly TorneLinBackupEngine _engine = new() { BlockSize = 4096 };

    [Fact]
    public void FullBackup_RestoredOntoABlankDisk_GivesTheSameBytes()
    {
        using var lab = new DiskLab();
        var disk = lab.CreateDisk(0, DiskSize);
        // A zero-filled disk 1 is the restore target, so any byte copied wrongly shows up in the
        // comparison.
        lab.CreateDisk(1, DiskSize, blank: true);
        var image = lab.Combine("images", "complete.otimg");

        _engine.CreateBackup("0", image, incremental: false, "Rapide", log: new BackupOperationLog(image, "Sauvegarde complète"));
        _engine.RestoreFull(image, "1");

        Assert.Equal(disk, File.ReadAllBytes(lab.DiskPath(1)));
        // Besides the data, the backup leaves an index named after the disk, an .otinfo file
        // naming the source disk, and a log in images/Logs that reports three blocks.
        Assert.True(File.Exists(lab.Combine("images", "TorneLin_Disk0.otindex")));
        Assert.Contains("SourceDisk=0", File.ReadAllText(image + ".otinfo"));
        Assert.Contains("Blocs stockés : 3", File.ReadAllText(Directory.GetFiles(lab.Combine("images", "Logs")).Single()));
    }

    [Fact]
    public async Task Incremental_StoresOnlyChangedBlocks_AndItsChainRestoresTheChangedDisk()
    {
        using var lab = new DiskLab();
        var disk = lab.CreateDisk(0, DiskSize);
        lab.CreateDisk(1, DiskSize, blank: true);
        var full = lab.Combine("images", "complete.otimg");
        var incremental = lab.Combine("images", "suite.otinc");
        var chain = lab.Combine("images", "disque.otchain");
        _engine.CreateBackup("0", full, incremental: false, "Rapide");
        // Byte 5000 lies in block 1 (5000 / 4096 = 1), so only one of the three blocks changes.
        disk[5000] ^= 0xFF;
        File.WriteAllBytes(lab.DiskPath(0), disk);

        _engine.CreateBackup("0", incremental, incremental: true, "Rapide");
        _engine.CreateChain(chain, full, [incremental]);
        await _engine.RestoreChainAsync(chain, "1");

        // The incremental image holds only the changed block.
        Assert.Contains("Blocs stockés: 1", _engine.GetImageInfo(incremental));
        Assert.Contains("Type         : Incremental", _engine.GetImageInfo(incremental));
        Assert.Contains("\"CompleteImage\": \"complete.otimg\"", File.ReadAllText(chain));
        Assert.Contains("Incrémentielle 1 : suite.otinc", _engine.GetImageInfo(chain));
        Assert.Equal(disk, File.ReadAllBytes(lab.DiskPath(1)));
        // An incremental image on its own is refused by RestoreFull.
        Assert.Throws<InvalidOperationException>(() => _engine.RestoreFull(incremental, "1"));
    }

    [Fact]
    public void Incremental_IsRefusedWithoutAMatchingIndex()
    {
        using var lab = new DiskLab();
        lab.CreateDisk(0, DiskSize);

        // No full backup exists yet, so there is no index and the incremental is refused.
        Assert.Throws<InvalidOperationException>(() =>
            _engine.CreateBackup("0", lab.Combine("suite.otinc"), incremental: true, "Rapide"));

        _engine.CreateBackup("0", lab.Combine("complete.otimg"), incremental: false, "Rapide");
        // An index exists now, but it was built with 4096-byte blocks, so an engine using 8192
        // must refuse the incremental.
        var otherBlocks = new TorneLinBackupEngine { BlockSize = 8192 };
        Assert.Throws<InvalidOperationException>(() =>
            otherBlocks.CreateBackup("0", lab.Combine("suite.otinc"), incremental: true, "Rapide"));
    }

    [Fact]
    public void VerifyImage_ReportsOk_AndThrowsWhenABlockIsMissing()
    {
        using var lab = new DiskLab();
        lab.CreateDisk(0, DiskSize);
        var image = lab.Combine("complete.otimg");
        // "Maximale" exercises the other compression name.
        _engine.CreateBackup("0", image, incremental: false, "Maximale");

        Assert.Contains("Résultat       : OK", _engine.VerifyImage(image));

        // The image is opened as a ZIP, and removing the entry for block 1 makes verification
        // throw instead of reporting OK.
        using (var archive = ZipFile.Open(image, ZipArchiveMode.Update))
            archive.GetEntry("blocks/000000000001.bin")!.Delete();
        Assert.Throws<InvalidOperationException>(() => _engine.VerifyImage(image));
    }

    [Fact]
    public void UnlistedDisk_HasNoSize_AndIsNotBackedUp()
    {
        using var lab = new DiskLab();
        lab.CreateDisk(0, DiskSize);

        Assert.Equal(DiskSize, _engine.GetPhysicalDiskSizeBytes("0"));
        // Disk 7 is not in Win32_DiskDrive.json, so its size reads as 0 and a backup of it is
        // refused.
        Assert.Equal(0, _engine.GetPhysicalDiskSizeBytes("7"));
        Assert.Throws<InvalidOperationException>(() =>
            _engine.CreateBackup("7", lab.Combine("complete.otimg"), incremental: false, "Rapide"));
    }
}
