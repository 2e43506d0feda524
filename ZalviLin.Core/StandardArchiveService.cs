/*
 * Creates archives in standard formats and extracts them, returning an ArchiveResult built by
 * CreateResult. CreateAsync validates the request, expands the inputs through
 * ArchiveService.ExpandInputs, asks GetWriterKind for a container type and compression, and turns
 * the preset into a level. It writes everything to a ".partial" file and renames it only on
 * success. ExtractAsync picks a format from the file name and sends the work to one of three
 * helpers: ExtractCabAsync, ExtractStreamAsync for bare compressed streams, or ExtractEntriesAsync
 * for everything else. Each helper returns a file count and a byte total, and all of them report
 * progress through ReportEntry.
 */
using System.Diagnostics;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Providers;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace ZalviLin.Core;

/// <summary>
/// Creates and extracts the standard formats through SharpCompress; CAB goes through Windows'
/// own expand.exe.
/// </summary>
public sealed class StandardArchiveService
{
    /// <summary>
    /// Needs at least one input and a non-blank output path. The format must be creatable, and it
    /// must not be PelletixHybrid, which callers send to ArchiveService.
    /// </summary>
    public async Task<ArchiveResult> CreateAsync(
        IReadOnlyCollection<string> inputPaths,
        string outputPath,
        ArchiveOutputFormat format,
        CompressionPreset preset,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (inputPaths.Count == 0) throw new ArgumentException("Ajoutez au moins un fichier ou un dossier.", nameof(inputPaths));
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (format == ArchiveOutputFormat.PelletixHybrid || !ArchiveFormatInfo.CanCreate(format))
            throw new NotSupportedException(ArchiveFormatInfo.GetDisplayName(format) + " : création non prise en charge ici.");

        // Folders are flattened into a list of files, each with a full path, a relative path, a
        // length and a write time. A folder that holds no files leaves the list empty, and the
        // next line throws.
        var files = ArchiveService.ExpandInputs(inputPaths);
        if (files.Count == 0) throw new InvalidOperationException("Aucun fichier exploitable n’a été trouvé.");
        // A single-file format needs exactly one input, and that input must be a file. One folder
        // holding one file is still refused, because File.Exists is false for a folder.
        var singleFile = ArchiveFormatInfo.IsSingleFileCreationFormat(format);
        if (singleFile && (inputPaths.Count != 1 || !File.Exists(inputPaths.First())))
            throw new InvalidOperationException($"Le format {ArchiveFormatInfo.GetExtension(format)} ne compresse qu’un seul fichier. Choisissez un seul fichier, ou un format d’archive comme ZIP, 7Z ou TAR.");

        // The total of all input sizes is the denominator for every progress report.
        var totalBytes = files.Sum(file => file.Length);
        var (archiveType, compression) = GetWriterKind(format);
        // Only these compressions take a level; the preset runs from fastest to smallest.
        int[] levels = compression switch
        {
            CompressionType.ZStandard => [1, 3, 9, 19],
            CompressionType.Deflate or CompressionType.GZip or CompressionType.LZMA2 => [1, 3, 6, 9],
            _ => [0, 0, 0, 0]
        };
        // The preset's integer value indexes the four levels, so it must be 0 to 3. For example,
        // Zstandard with the third preset gives level 9, and Deflate with the same preset gives 6.
        var level = levels[(int)preset];
        // GetDirectoryName returns null for a root path, hence the check before creating the
        // folder.
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);
        // As in ArchiveService, the archive only takes its final name once complete.
        var temporaryOutput = outputPath + ".partial";
        // A leftover file from an earlier failed run is removed first, because FileMode.CreateNew
        // below fails if the file already exists.
        ArchiveService.TryDeleteFile(temporaryOutput);

        try
        {
            // The file is opened with a 1 MiB buffer and async I/O, with no sharing while it is
            // written.
            await using (var output = new FileStream(temporaryOutput, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1024 * 1024, useAsync: true))
            {
                // TAR and the single-stream formats compress the whole stream; ZIP and 7Z compress
                // each entry.
                var wholeStream = archiveType == ArchiveType.Tar;
                // A plain TAR (compression None) gets no compressor and is written straight to the
                // file. Single-stream formats are mapped to Tar by GetWriterKind, so they also get
                // a whole-stream compressor here.
                await using var compressor = wholeStream && compression != CompressionType.None
                    ? CompressionProviderRegistry.Default.CreateCompressStream(compression, output, level)
                    : null;
                // Everything below writes to the compressor when there is one, and otherwise to
                // the raw file.
                var target = compressor ?? output;
                if (singleFile)
                {
                    // For a single-stream format such as GZip, the file's raw bytes go straight
                    // into the compressor, with no container around them.
                    await using var source = File.OpenRead(files[0].FullPath);
                    await source.CopyToAsync(target, cancellationToken);
                    // Only one report is sent, once the copy is done, with processed equal to
                    // total.
                    ReportEntry(progress, files[0].RelativePath, totalBytes, totalBytes);
                }
                else
                {
                    // With TAR the compressor already wraps the stream, so entries are stored
                    // uncompressed. ZIP and 7Z compress each entry at the chosen level.
                    // LeaveStreamOpen lets the writer be disposed first so it can write its
                    // trailer, then the compressor flushes, then the file closes, in reverse order
                    // of declaration.
                    var writerOptions = wholeStream ? new WriterOptions(CompressionType.None) : new WriterOptions(compression, level);
                    await using var writer = await WriterFactory.OpenAsyncWriter(target, archiveType, writerOptions with { LeaveStreamOpen = true }, cancellationToken);
                    long processed = 0;
                    foreach (var file in files)
                    {
                        await using (var source = File.OpenRead(file.FullPath))
                            await writer.WriteAsync(file.RelativePath, source, file.LastWriteUtc, cancellationToken);
                        // The running sum of input lengths: for files of 100 and 300 bytes, the
                        // reports show 100/400 and then 400/400.
                        processed += file.Length;
                        ReportEntry(progress, file.RelativePath, processed, totalBytes);
                    }
                }
            }

            // The move runs after the using block has closed and flushed the file. overwrite
            // replaces an existing archive with the same name.
            File.Move(temporaryOutput, outputPath, overwrite: true);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file before the exception
            // goes on to the caller.
            ArchiveService.TryDeleteFile(temporaryOutput);
            throw;
        }

        progress?.Report(new ArchiveProgress { Stage = "Terminé", ProcessedBytes = totalBytes, TotalBytes = totalBytes });
        // The result reads the size of the final archive from disk.
        return CreateResult(files.Count, totalBytes, outputPath);
    }

    /// <summary>
    /// The archive path and output folder must not be blank. A password is used only by
    /// ExtractEntriesAsync. Encryption errors come back as UnauthorizedAccessException.
    /// </summary>
    public async Task<ArchiveResult> ExtractAsync(
        string archivePath,
        string outputDirectory,
        string? password,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        // The format comes from the name, longest extension first, so ".tar.gz" wins over ".gz".
        var format = Enum.GetValues<ArchiveOutputFormat>()
            .Where(value => archivePath.EndsWith(ArchiveFormatInfo.GetExtension(value), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(value => ArchiveFormatInfo.GetExtension(value).Length)
            .Cast<ArchiveOutputFormat?>()
            .FirstOrDefault();
        // If no extension matches, format is null and none of these cases applies. Such an archive
        // goes to ExtractEntriesAsync, where the reader detects its type.
        if (format is ArchiveOutputFormat.Lzh or ArchiveOutputFormat.Lha or ArchiveOutputFormat.Uue or ArchiveOutputFormat.Iso)
            throw new NotSupportedException(ArchiveFormatInfo.GetDisplayName(format.Value) + " : extraction non prise en charge.");

        // The helpers below expect the output folder to exist; ExtractStreamAsync does not create
        // it.
        Directory.CreateDirectory(outputDirectory);
        (int Count, long Bytes) extracted;
        try
        {
            // GZip is not in the stream list, so a bare .gz goes through the entry reader, which
            // treats it as one entry. Only 7Z asks for random access.
            extracted = format switch
            {
                ArchiveOutputFormat.Cab => await ExtractCabAsync(archivePath, outputDirectory, progress, cancellationToken),
                ArchiveOutputFormat.BZip2 or ArchiveOutputFormat.Lzip or ArchiveOutputFormat.Zstandard or ArchiveOutputFormat.Xz or ArchiveOutputFormat.UnixCompress =>
                    await ExtractStreamAsync(archivePath, GetWriterKind(format.Value).Compression, outputDirectory, progress, cancellationToken),
                _ => await ExtractEntriesAsync(archivePath, format == ArchiveOutputFormat.SevenZip, outputDirectory, password, progress, cancellationToken)
            };
        }
        catch (CryptographicException ex)
        {
            // Reported as ArchiveService does, so callers show their password message.
            throw new UnauthorizedAccessException(string.IsNullOrEmpty(password)
                ? "Cette archive est chiffrée. Saisissez son mot de passe."
                : "Mot de passe incorrect ou archive altérée.", ex);
        }

        progress?.Report(new ArchiveProgress { Stage = "Terminé", ProcessedBytes = extracted.Bytes, TotalBytes = extracted.Bytes });
        // OriginalBytes is the total of the extracted files, and ArchiveBytes is the size of the
        // archive that was read.
        return CreateResult(extracted.Count, extracted.Bytes, archivePath);
    }

    /// <summary>
    /// The archive formats and their compression; a single-stream format maps to the compression
    /// of its stream.
    /// </summary>
    private static (ArchiveType Type, CompressionType Compression) GetWriterKind(ArchiveOutputFormat format) => format switch
    {
        ArchiveOutputFormat.Zip or ArchiveOutputFormat.Jar => (ArchiveType.Zip, CompressionType.Deflate),
        ArchiveOutputFormat.SevenZip => (ArchiveType.SevenZip, CompressionType.LZMA2),
        ArchiveOutputFormat.TarGZip or ArchiveOutputFormat.Tgz or ArchiveOutputFormat.GZip => (ArchiveType.Tar, CompressionType.GZip),
        ArchiveOutputFormat.TarBZip2 or ArchiveOutputFormat.Tbz2 or ArchiveOutputFormat.BZip2 => (ArchiveType.Tar, CompressionType.BZip2),
        ArchiveOutputFormat.TarLzip or ArchiveOutputFormat.Tlz or ArchiveOutputFormat.Lzip => (ArchiveType.Tar, CompressionType.LZip),
        ArchiveOutputFormat.TarZstandard or ArchiveOutputFormat.Tzst or ArchiveOutputFormat.Zstandard => (ArchiveType.Tar, CompressionType.ZStandard),
        ArchiveOutputFormat.Xz => (ArchiveType.Tar, CompressionType.Xz),
        ArchiveOutputFormat.UnixCompress => (ArchiveType.Tar, CompressionType.Lzw),
        _ => (ArchiveType.Tar, CompressionType.None)
    };

    /// <summary>
    /// Reads entries one at a time and writes each under outputDirectory, returning how many files
    /// were written and their sizes on disk. Directory entries are not counted.
    /// </summary>
    private static async Task<(int Count, long Bytes)> ExtractEntriesAsync(
        string archivePath,
        bool randomAccess,
        string outputDirectory,
        string? password,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        // LeaveStreamOpen keeps the file stream open when the reader is disposed, so the stream is
        // closed only by its own using. It is also still readable for the Position report at the
        // end of each entry.
        var options = new ReaderOptions { Password = password, LeaveStreamOpen = true };
        await using var source = File.OpenRead(archivePath);
        // 7z needs random access, which only the archive API gives; the readers detect the rest.
        using var archive = randomAccess ? ArchiveFactory.OpenArchive(source, options) : null;
        // For 7Z, ExtractAllEntries gives a reader over the opened archive. For any other type,
        // ReaderFactory opens the same stream.
        using var reader = archive?.ExtractAllEntries() ?? ReaderFactory.OpenReader(source, options);
        var count = 0;
        long bytes = 0;
        while (reader.MoveToNextEntry())
        {
            // Cancellation is checked between entries, and CopyToAsync also checks it during each
            // copy.
            cancellationToken.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            // A .gz may hold no name; it then takes the archive's name less its extension. Some
            // formats separate folders with a backslash.
            var name = (string.IsNullOrEmpty(entry.Key) ? Path.GetFileNameWithoutExtension(archivePath) : entry.Key).Replace('\\', '/');
            // ArchiveService.GetSafeDestinationPath turns the slash-separated name into the path
            // that is written.
            var destination = ArchiveService.GetSafeDestinationPath(outputDirectory, name);
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            // Parent folders are created for each file, since an archive may list a file without
            // listing its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // File.Create overwrites an existing file with the same name.
            await using (var output = File.Create(destination))
            await using (var entryStream = reader.OpenEntryStream())
                await entryStream.CopyToAsync(output, cancellationToken);
            // The timestamp is set only after the output stream has been closed, so no later write
            // can change it.
            if (entry.LastModifiedTime is { } lastModified) File.SetLastWriteTime(destination, lastModified);

            count++;
            // The size comes from the written file, not from the entry header.
            bytes += new FileInfo(destination).Length;
            // Progress follows the position in the compressed input, for example 40 000 of 100 000
            // archive bytes read, not the output size.
            ReportEntry(progress, name, source.Position, source.Length);
        }

        return (count, bytes);
    }

    /// <summary>
    /// The whole archive decompresses to a single file named after the archive without its last
    /// extension. For example, "notes.txt.xz" gives "notes.txt". The count is always 1.
    /// </summary>
    private static async Task<(int Count, long Bytes)> ExtractStreamAsync(
        string archivePath,
        CompressionType compression,
        string outputDirectory,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        var name = Path.GetFileNameWithoutExtension(archivePath);
        var destination = ArchiveService.GetSafeDestinationPath(outputDirectory, name);
        await using (var source = File.OpenRead(archivePath))
        await using (var input = CompressionProviderRegistry.Default.CreateDecompressStream(compression, source))
        await using (var output = File.Create(destination))
            await input.CopyToAsync(output, cancellationToken);

        var bytes = new FileInfo(destination).Length;
        ReportEntry(progress, name, bytes, bytes);
        return (1, bytes);
    }

    /// <summary>
    /// expand.exe extracts into a staging folder first, so that the files it wrote can be counted
    /// and held inside outputDirectory.
    /// </summary>
    private static async Task<(int Count, long Bytes)> ExtractCabAsync(
        string archivePath,
        string outputDirectory,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A fresh folder for each call under the temp path, so concurrent extractions do not share
        // files.
        var staging = Path.Combine(Path.GetTempPath(), "ZalviLin", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // ArgumentList passes each argument separately. "-F:*" asks for every file in the
            // cabinet, and the output goes to the staging folder.
            using var process = Process.Start(new ProcessStartInfo("expand.exe")
            {
                ArgumentList = { Path.GetFullPath(archivePath), "-F:*", staging },
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            try
            {
                // On cancellation, expand.exe and its child processes are killed before the
                // exception goes on. The finally block then removes the staging folder.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }

            // A non-zero exit code becomes InvalidDataException, and no files are moved.
            if (process.ExitCode != 0)
                throw new InvalidDataException($"expand.exe n’a pas pu extraire l’archive CAB (code {process.ExitCode}).");

            // Every file in the staging folder, at any depth, is taken as extracted.
            var files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
            var count = 0;
            long bytes = 0;
            foreach (var file in files)
            {
                // Names use forward slashes, like the entry names in ExtractEntriesAsync.
                var name = Path.GetRelativePath(staging, file).Replace('\\', '/');
                var destination = ArchiveService.GetSafeDestinationPath(outputDirectory, name);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                count++;
                // The size is read before the move, while the file is still at its staging path.
                bytes += new FileInfo(file).Length;
                File.Move(file, destination, overwrite: true);
                // Here progress counts files rather than bytes: for example, 2 of 5 after the
                // second move.
                ReportEntry(progress, name, count, files.Length);
            }

            return (count, bytes);
        }
        finally
        {
            // Runs on success, on failure and on cancellation, deleting what expand.exe left
            // behind.
            ArchiveService.TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Every per-entry report carries the same stage text. Only the item and the two counters
    /// change.
    /// </summary>
    private static void ReportEntry(IProgress<ArchiveProgress>? progress, string item, long processed, long total) =>
        progress?.Report(new ArchiveProgress { Stage = "Traitement des entrées", CurrentItem = item, ProcessedBytes = processed, TotalBytes = total });

    /// <summary>
    /// A chunk size of 0 tells callers that the result comes from a standard format.
    /// </summary>
    private static ArchiveResult CreateResult(int fileCount, long originalBytes, string archivePath) => new()
    {
        OriginalBytes = originalBytes,
        ArchiveBytes = new FileInfo(archivePath).Length,
        FileCount = fileCount,
        UniqueChunkCount = 0,
        ReferencedChunkCount = 0,
        ChunkSize = 0,
        WorkerCount = 1
    };
}
