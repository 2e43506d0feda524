/*
 * Images a physical disk as fixed-size blocks inside a zip archive and writes them back to a disk.
 * A backup reads \\.\PhysicalDriveN sequentially, hashes each block with SHA-256, and stores the
 * blocks as numbered entries with manifest.json and index.json. A per-disk .otindex file beside
 * the image keeps the latest hashes, so an incremental run stores only blocks whose hash differs;
 * a full backup must therefore run first. A restore seeks to block number times BlockSize for each
 * stored block, and a chain restore applies the full image, then each incremental in order. All of
 * these rely on the same BlockSize and the same block entry naming.
 */
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorneLin.Core;

namespace TorneLin.Backup;

public sealed class TorneLinBackupEngine
{
    /// <summary>
    /// Default is 4 MiB. The value is saved in each index and manifest; an incremental run refuses
    /// an index written with a different size.
    /// </summary>
    public int BlockSize { get; set; } = 4 * 1024 * 1024;

    public void CreateBackup(
        string diskNumber,
        string imagePath,
        bool incremental,
        string compression,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default,
        BackupOperationLog? log = null)
    {
        // The trimmed number is used in the device path, the index file name and the WMI
        // comparison, so stray spaces would break all three.
        diskNumber = diskNumber.Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(imagePath)) ?? Directory.GetCurrentDirectory());

        var diskSize = GetPhysicalDiskSizeBytes(diskNumber);
        log?.Write("Taille disque : " + diskSize + " octets");

        // GetPhysicalDiskSizeBytes returns 0 both for an unknown disk and for a failed query, so
        // either case stops here.
        if (diskSize <= 0)
            throw new InvalidOperationException("Impossible de déterminer la taille du disque " + diskNumber + ".");

        var folder = Path.GetDirectoryName(Path.GetFullPath(imagePath)) ?? Directory.GetCurrentDirectory();
        // One index per disk per folder, e.g. disk "1" gives TorneLin_Disk1.otindex, so full and
        // incremental images of a disk must share a folder.
        var indexPath = GetIndexPath(diskNumber, folder);

        BackupIndex? oldIndex = null;

        if (incremental)
        {
            if (!File.Exists(indexPath))
                throw new InvalidOperationException("Aucun index .otindex trouvé. Lance d'abord une sauvegarde complète.");

            oldIndex = LoadIndex(indexPath);

            if (oldIndex.BlockSize != BlockSize)
                throw new InvalidOperationException("L'index existant n'utilise pas la même taille de bloc.");
        }

        // Records the hash of every block read, stored or not, so the next incremental compares
        // against the disk's current state rather than only the changed blocks.
        var newIndex = new BackupIndex
        {
            DiskNumber = diskNumber,
            DiskSize = diskSize,
            BlockSize = BlockSize
        };

        var manifest = new BackupManifest
        {
            BackupType = incremental ? "Incremental" : "Full",
            Compression = compression,
            DiskNumber = diskNumber,
            DiskSize = diskSize,
            BlockSize = BlockSize
        };

        var zipLevel = GetZipCompressionLevel(compression);
        var physicalPath = @"\\.\PhysicalDrive" + diskNumber;

        // Counts a partial last block; e.g. 10 MiB with 4 MiB blocks gives ceil(2.5) = 3. Used
        // only for progress.
        long totalBlocks = (long)Math.Ceiling(diskSize / (double)BlockSize);

        // Sharing read and write lets the disk be opened while other handles have it open.
        using var disk = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var output = new FileStream(imagePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        // leaveOpen keeps the file stream alive after the archive is disposed further down, so it
        // can still be flushed.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        var buffer = new byte[BlockSize];
        long offset = 0;
        long blockIndex = 0;

        while (offset < diskSize)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only the last block is shorter; for 10 MiB this reads 4, 4, then 2 MiB.
            int toRead = (int)Math.Min(BlockSize, diskSize - offset);
            int read = ReadExact(disk, buffer, toRead);

            // A read that returns nothing ends the loop early; the index then covers only the
            // blocks read.
            if (read <= 0)
                break;

            // Hashes only the bytes read, since the reused buffer may still hold data from the
            // previous block past that point.
            var hash = Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, read)));
            newIndex.Blocks[blockIndex] = hash;

            var changed = true;

            // A block counts as unchanged only when the old index has the same number with an
            // equal hash; a block missing from the old index is stored.
            if (incremental && oldIndex != null &&
                oldIndex.Blocks.TryGetValue(blockIndex, out var oldHash) &&
                oldHash.Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                changed = false;
            }

            if (!incremental || changed)
            {
                // Twelve-digit zero padding, e.g. block 7 becomes blocks/000000000007.bin; restore
                // and verify build the same name.
                var entry = archive.CreateEntry("blocks/" + blockIndex.ToString("D12") + ".bin", zipLevel);
                using var entryStream = entry.Open();
                entryStream.Write(buffer, 0, read);
                manifest.StoredBlocks.Add(blockIndex);
            }

            offset += read;
            blockIndex++;

            // Rounded to the nearest percent; e.g. after block 2 of 3, 200 / 3 = 66.7 gives 67.
            int pct = totalBlocks == 0 ? 0 : (int)Math.Round(blockIndex * 100.0 / totalBlocks);
            progress?.Report(new BackupProgress
            {
                Percent = pct,
                Message = incremental
                    ? "Analyse blocs et écriture des blocs modifiés"
                    : "Sauvegarde complète par blocs"
            });
        }

        // Written after the loop because StoredBlocks and the index are only complete once every
        // block has been read.
        WriteZipJson(archive, "manifest.json", manifest);
        WriteZipJson(archive, "index.json", newIndex);
        // Disposing the archive writes its central directory, and the flush sends it to the file. A
        // failure there (a full disk, for example) throws here, before the index below is replaced.
        archive.Dispose();
        output.Flush();

        // The previous index is copied to a .bak file first, then replaced by the index of this
        // run.
        BackupExistingIndex(indexPath);
        File.WriteAllText(indexPath, JsonSerializer.Serialize(newIndex, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);

        WriteInfoFile(imagePath, diskNumber, incremental ? "InternalIncremental-" + compression : "InternalFull-" + compression);

        log?.Write("Index écrit : " + indexPath);
        log?.Write("Blocs stockés : " + manifest.StoredBlocks.Count);
    }

    /// <summary>
    /// Writes every block of a full image back to the disk; an incremental image is rejected
    /// because it holds only changed blocks.
    /// </summary>
    public void RestoreFull(string imagePath, string diskNumber, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        diskNumber = diskNumber.Trim();

        using var input = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);

        var manifest = ReadZipJson<BackupManifest>(archive, "manifest.json");

        if (!manifest.BackupType.Equals("Full", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La restauration directe d'une incrémentielle seule n'est pas possible. Utilise une chaîne .otchain.");

        RestoreBlocksFromArchive(archive, manifest, diskNumber, progress, cancellationToken, "Restauration des blocs");
    }

    /// <summary>
    /// Overwrites only the blocks an incremental image stores, so the disk must already hold the
    /// state that image was taken against.
    /// </summary>
    public void RestoreIncremental(string imagePath, string diskNumber, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        diskNumber = diskNumber.Trim();

        using var input = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);

        var manifest = ReadZipJson<BackupManifest>(archive, "manifest.json");

        if (!manifest.BackupType.Equals("Incremental", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Ce fichier n'est pas une incrémentielle.");

        RestoreBlocksFromArchive(archive, manifest, diskNumber, progress, cancellationToken, "Application incrémentielle");
    }

    /// <summary>
    /// Resolves a chain file or a single image into an ordered list and restores each one on a
    /// worker thread, awaiting each before the next.
    /// </summary>
    public async Task RestoreChainAsync(
        string chainOrFullImage,
        string diskNumber,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var files = GetRestoreChainFiles(chainOrFullImage);

        if (files.Count == 0)
            throw new InvalidOperationException("Aucune image à restaurer.");

        // The first entry is always treated as the full image and must carry a Full manifest.
        await Task.Run(() => RestoreFull(files[0], diskNumber, progress, cancellationToken), cancellationToken);

        for (int i = 1; i < files.Count; i++)
        {
            await Task.Run(() => RestoreIncremental(files[i], diskNumber, progress, cancellationToken), cancellationToken);
        }
    }

    /// <summary>
    /// Checks only that every block listed in the manifest has an entry; block contents and hashes
    /// are not compared. A missing entry throws, so the report text is returned only when all
    /// blocks are present.
    /// </summary>
    public string VerifyImage(string imagePath)
    {
        using var stream = File.OpenRead(imagePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        var manifest = ReadZipJson<BackupManifest>(archive, "manifest.json");
        var sb = new StringBuilder();

        sb.AppendLine("VÉRIFICATION IMAGE TORNELIN");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine("Fichier      : " + imagePath);
        sb.AppendLine("Type         : " + manifest.BackupType);
        sb.AppendLine("Disque       : " + manifest.DiskNumber);
        sb.AppendLine("Blocs        : " + manifest.StoredBlocks.Count);
        sb.AppendLine();

        var missing = 0;
        var ok = 0;

        foreach (var block in manifest.StoredBlocks)
        {
            var entryName = "blocks/" + block.ToString("D12") + ".bin";
            if (archive.GetEntry(entryName) == null)
            {
                missing++;
                continue;
            }

            ok++;
        }

        sb.AppendLine("Blocs vérifiés : " + ok);
        sb.AppendLine("Blocs manquants: " + missing);
        sb.AppendLine("Résultat       : " + (missing == 0 ? "OK" : "ERREUR"));

        if (missing > 0)
            throw new InvalidOperationException("Bloc(s) manquant(s) : " + missing);

        return sb.ToString();
    }

    public string GetImageInfo(string imagePath)
    {
        // Chain files are plain JSON, not zip archives, so they are recognised by extension before
        // any archive is opened.
        if (imagePath.EndsWith(TorneLinBackupFiles.ChainExtension, StringComparison.OrdinalIgnoreCase))
        {
            var chain = JsonSerializer.Deserialize<BackupChain>(File.ReadAllText(imagePath, Encoding.UTF8)) ?? new BackupChain();
            var chainText = new StringBuilder();
            chainText.AppendLine("CHAÎNE TORNELIN");
            chainText.AppendLine(new string('=', 60));
            chainText.AppendLine("Fichier complet : " + chain.CompleteImage);
            for (int i = 0; i < chain.IncrementalImages.Count; i++)
                chainText.AppendLine("Incrémentielle " + (i + 1) + " : " + chain.IncrementalImages[i]);
            return chainText.ToString();
        }

        using var input = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        var manifest = ReadZipJson<BackupManifest>(archive, "manifest.json");

        var sb = new StringBuilder();
        sb.AppendLine("IMAGE TORNELIN");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine("Fichier      : " + imagePath);
        sb.AppendLine("Type         : " + manifest.BackupType);
        sb.AppendLine("Moteur       : " + manifest.InternalEngine);
        sb.AppendLine("Compression  : " + manifest.Compression);
        sb.AppendLine("Disque       : " + manifest.DiskNumber);
        sb.AppendLine("Taille disque: " + PathTools.FormatBytes(manifest.DiskSize));
        sb.AppendLine("Taille bloc  : " + PathTools.FormatBytes(manifest.BlockSize));
        sb.AppendLine("Blocs stockés: " + manifest.StoredBlocks.Count);
        sb.AppendLine("Créée le     : " + manifest.Created.ToString("dd/MM/yyyy HH:mm:ss"));

        return sb.ToString();
    }

    /// <summary>
    /// Paths are stored relative to the chain file's folder when possible, which
    /// GetRestoreChainFiles later resolves back against the same folder.
    /// </summary>
    public void CreateChain(string outputPath, string fullImage, IEnumerable<string> incrementalImages)
    {
        var root = Path.GetDirectoryName(outputPath) ?? "";
        var chain = new BackupChain
        {
            CompleteImage = MakeRelativePathIfPossible(root, fullImage),
            IncrementalImages = incrementalImages.Select(f => MakeRelativePathIfPossible(root, f)).ToList()
        };

        File.WriteAllText(outputPath, JsonSerializer.Serialize(chain, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Queries WMI for the drive whose Index equals the given number as text, so "1" matches but "
    /// 1" or "01" would not. Any exception and any unmatched number both yield 0.
    /// </summary>
    public long GetPhysicalDiskSizeBytes(string diskNumber)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Index, Size FROM Win32_DiskDrive");
            foreach (ManagementObject disk in searcher.Get())
            {
                var index = disk["Index"]?.ToString() ?? "";
                if (index.Equals(diskNumber, StringComparison.OrdinalIgnoreCase))
                    return Convert.ToInt64(disk["Size"]);
            }
        }
        catch
        {
            // ignore
        }

        return 0;
    }

    private static void RestoreBlocksFromArchive(
        ZipArchive archive,
        BackupManifest manifest,
        string diskNumber,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken,
        string message)
    {
        var physicalPath = @"\\.\PhysicalDrive" + diskNumber;

        using var disk = new FileStream(physicalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // At least 1 so an image with no stored blocks does not divide by zero.
        int total = Math.Max(1, manifest.StoredBlocks.Count);
        int restored = 0;

        foreach (var block in manifest.StoredBlocks)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var entryName = "blocks/" + block.ToString("D12") + ".bin";
            var entry = archive.GetEntry(entryName);

            if (entry == null)
                throw new InvalidOperationException("Bloc manquant : " + block);

            // Block number and offset are long, so offsets past 2 GiB compute correctly.
            disk.Position = block * manifest.BlockSize;

            using var input = entry.Open();
            // Copies the entry's full content, so a shorter last block writes only its own length.
            input.CopyTo(disk);

            restored++;
            progress?.Report(new BackupProgress
            {
                Percent = (int)Math.Round(restored * 100.0 / total),
                Message = message
            });
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked; this loops until count bytes are in or the
    /// stream reports end, and returns how many arrived.
    /// </summary>
    private static int ReadExact(Stream stream, byte[] buffer, int count)
    {
        int total = 0;

        while (total < count)
        {
            int r = stream.Read(buffer, total, count - total);
            if (r <= 0) break;
            total += r;
        }

        return total;
    }

    private static string GetIndexPath(string diskNumber, string folder)
    {
        return Path.Combine(folder, "TorneLin_Disk" + diskNumber + TorneLinBackupFiles.IndexExtension);
    }

    private static BackupIndex LoadIndex(string path)
    {
        var json = File.ReadAllText(path, Encoding.UTF8);
        return JsonSerializer.Deserialize<BackupIndex>(json) ?? new BackupIndex();
    }

    /// <summary>
    /// "Aucune" means no compression, "Maximale" the smallest size; any other value, including
    /// "Rapide", falls back to the fastest level.
    /// </summary>
    private static CompressionLevel GetZipCompressionLevel(string compression)
    {
        if (compression.Equals("Aucune", StringComparison.OrdinalIgnoreCase))
            return CompressionLevel.NoCompression;

        if (compression.Equals("Maximale", StringComparison.OrdinalIgnoreCase))
            return CompressionLevel.SmallestSize;

        return CompressionLevel.Fastest;
    }

    private static void WriteZipJson<T>(ZipArchive archive, string name, T value)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Fastest);
        using var stream = entry.Open();
        JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Throws both for a missing entry and for JSON that deserializes to null.
    /// </summary>
    private static T ReadZipJson<T>(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name) ?? throw new InvalidOperationException("Fichier interne manquant : " + name);
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream) ?? throw new InvalidOperationException("Fichier interne invalide : " + name);
    }

    /// <summary>
    /// A failed copy is ignored, so the backup proceeds without the .bak file.
    /// </summary>
    private static void BackupExistingIndex(string indexPath)
    {
        try
        {
            if (File.Exists(indexPath))
                File.Copy(indexPath, indexPath + ".bak", true);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Writes a key=value summary next to the image, named after it plus .otinfo; any failure is
    /// ignored so it cannot fail the backup.
    /// </summary>
    private static void WriteInfoFile(string imagePath, string diskNumber, string operation)
    {
        try
        {
            var info = imagePath + TorneLinBackupFiles.InfoExtension;
            var sb = new StringBuilder();

            sb.AppendLine("TorneLin Image Information");
            sb.AppendLine("Format=OTIMG");
            sb.AppendLine("InternalFormat=TorneLinBlockEngine");
            sb.AppendLine("Version=1");
            sb.AppendLine("Created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Operation=" + operation);
            sb.AppendLine("SourceDisk=" + diskNumber);
            sb.AppendLine("ImageFile=" + Path.GetFileName(imagePath));
            sb.AppendLine("Computer=" + Environment.MachineName);
            sb.AppendLine("WinPE=" + (TorneLinEnvironment.IsRunningInWinPE() ? "Yes" : "No"));

            File.WriteAllText(info, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Any path not ending in the chain extension is returned alone as a full image. Relative chain
    /// entries are resolved against the chain file's folder.
    /// </summary>
    private static List<string> GetRestoreChainFiles(string chainOrFullImage)
    {
        if (!chainOrFullImage.EndsWith(TorneLinBackupFiles.ChainExtension, StringComparison.OrdinalIgnoreCase))
            return new List<string> { chainOrFullImage };

        var chain = JsonSerializer.Deserialize<BackupChain>(File.ReadAllText(chainOrFullImage, Encoding.UTF8))
                    ?? new BackupChain();

        var root = Path.GetDirectoryName(chainOrFullImage) ?? "";
        var list = new List<string>();

        list.Add(Path.IsPathRooted(chain.CompleteImage) ? chain.CompleteImage : Path.Combine(root, chain.CompleteImage));

        foreach (var inc in chain.IncrementalImages)
            list.Add(Path.IsPathRooted(inc) ? inc : Path.Combine(root, inc));

        return list;
    }

    private static string MakeRelativePathIfPossible(string root, string path)
    {
        try
        {
            // On failure the original path is stored unchanged.
            return Path.GetRelativePath(root, path);
        }
        catch
        {
            return path;
        }
    }
}

/// <summary>
/// File extensions shared by the engine and the file dialogs.
/// </summary>
public static class TorneLinBackupFiles
{
    public const string FullImageExtension = ".otimg";
    public const string IncrementalExtension = ".otinc";
    public const string IndexExtension = ".otindex";
    public const string InfoExtension = ".otinfo";
    public const string ChainExtension = ".otchain";

    /// <summary>
    /// Dialog filter string of alternating label and pattern parts separated by vertical bars.
    /// </summary>
    public const string ImageFilter =
        "Images TorneLin (*.otimg;*.otinc;*.otchain)|*.otimg;*.otinc;*.otchain|" +
        "Image complète (*.otimg)|*.otimg|" +
        "Image incrémentielle (*.otinc)|*.otinc|" +
        "Chaîne TorneLin (*.otchain)|*.otchain|" +
        "Tous les fichiers (*.*)|*.*";
}
