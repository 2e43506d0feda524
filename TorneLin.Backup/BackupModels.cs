/*
 * Holds the JSON-serialized records the backup engine exchanges and a small text log. BackupIndex
 * maps each block number to the hash of that block's content; BackupManifest lists which blocks an
 * image actually holds. BackupChain names one complete image followed by its incremental images in
 * order. BackupOperationLog appends timestamped lines to a per-operation file.
 */
namespace TorneLin.Backup;

public sealed class BackupProgress
{
    public int Percent { get; set; }
    public string Message { get; set; } = "";
}

public sealed class BackupIndex
{
    public int Version { get; set; } = 1;
    public string Format { get; set; } = "OTIMG";
    public string DiskNumber { get; set; } = "";
    public long DiskSize { get; set; }
    public int BlockSize { get; set; }
    /// <summary>
    /// Key is the zero-based block number, so a block starts at key times BlockSize bytes; value is
    /// the hex hash the engine compares on the next incremental run.
    /// </summary>
    public Dictionary<long, string> Blocks { get; set; } = new();
}

public sealed class BackupManifest
{
    public int Version { get; set; } = 1;
    public string Format { get; set; } = "OTIMG";
    public string InternalEngine { get; set; } = "TorneLinBlockEngine";
    public string BackupType { get; set; } = "Full";
    public string Compression { get; set; } = "Rapide";
    public string DiskNumber { get; set; } = "";
    public long DiskSize { get; set; }
    public int BlockSize { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    /// <summary>
    /// Only the blocks present in this image; a full image lists every block, an incremental only
    /// the changed ones.
    /// </summary>
    public List<long> StoredBlocks { get; set; } = new();
}

public sealed class BackupChain
{
    public int Version { get; set; } = 1;
    public string Format { get; set; } = "OTCHAIN";
    public string CompleteImage { get; set; } = "";
    /// <summary>
    /// Applied in list order after CompleteImage, so later entries overwrite earlier ones.
    /// </summary>
    public List<string> IncrementalImages { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.Now;
}

public sealed class BackupOperationLog
{
    public string Path { get; }
    /// <summary>
    /// Serializes appends so concurrent Write calls do not interleave lines in the file.
    /// </summary>
    private readonly object _sync = new();

    public BackupOperationLog(string imagePath, string operation)
    {
        var root = System.IO.Path.GetDirectoryName(imagePath);
        // A path with no directory part falls back to the desktop.
        if (string.IsNullOrWhiteSpace(root))
            root = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        var logFolder = System.IO.Path.Combine(root, "Logs");
        Directory.CreateDirectory(logFolder);

        // Spaces in the operation name become underscores, and a second-resolution timestamp is
        // appended to make the file name unique.
        Path = System.IO.Path.Combine(logFolder, operation.Replace(" ", "_") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
        Write("Journal TorneLin");
        Write("Opération : " + operation);
    }

    public void Write(string message)
    {
        lock (_sync)
        {
            File.AppendAllText(Path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}", System.Text.Encoding.UTF8);
        }
    }
}
