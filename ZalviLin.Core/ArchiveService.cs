/*
 * Creates and extracts the native chunked archive. Creation expands the inputs to a file list,
 * cuts each file into fixed-size chunks and names each chunk by its hash. Chunks already seen
 * anywhere in the archive are skipped, and the rest are compressed on parallel tasks that append
 * records to one shared writer under a lock, so records land in completion order. A JSON manifest
 * then maps each file to its ordered chunk ids, and two header fields reserved at the start are
 * patched with the chunk count and the manifest offset before the partial file is renamed into
 * place. Extraction checks the magic, dispatches on the version, decompresses and verifies every
 * chunk into a temporary folder, then RestoreFilesAsync rebuilds each file by concatenating its
 * chunks.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalviLin.Core;

public sealed class ArchiveService
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ALZCX001");
    /// <summary>
    /// ExtractAsync accepts this magic as well as Magic, while creation writes only Magic; the
    /// version number that follows, not the magic, picks the reader.
    /// </summary>
    private static readonly byte[] LegacyMagic = Encoding.ASCII.GetBytes("ALGCMP01");
    /// <summary>
    /// Written into every new header; ExtractAsync routes versions 2, 3 and this one to
    /// ExtractV2Async and version 1 to ExtractV1Async.
    /// </summary>
    private const int CurrentFormatVersion = 4;
    /// <summary>
    /// Bit 0 of the header flags byte, set only when a password produced a key.
    /// </summary>
    private const byte FlagEncrypted = 0x01;
    /// <summary>
    /// Matched against Path.GetExtension, which returns only the last suffix, so "photos.tar.gz" is
    /// looked up as ".gz". Chunks of matching files are stored raw unless the preset is Maximum.
    /// </summary>
    private static readonly HashSet<string> AlreadyCompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".alzcx", ".acx", ".7z", ".rar", ".zip", ".gz", ".bz2", ".xz", ".zst", ".lz", ".cab",
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".avif", ".gif", ".mp3", ".aac", ".m4a", ".ogg", ".opus", ".flac",
        ".mp4", ".mkv", ".mov", ".avi", ".wmv", ".webm", ".m2ts", ".apk", ".aab", ".msi"
    };

    /// <summary>
    /// Shared by manifest writing and by both readers, so the property names on disk match what is
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Each preset yields one profile, and processors is at least 1, so the clamps below never see
    /// a negative count. With 8 logical processors, the two processor-derived values are 7 and 14
    /// for TresRapide, 6 and 12 for Rapide, 4 and 8 for Equilibre, and 2 and 4 for the fallback
    /// arm, which serves Maximum and any unnamed preset.
    /// </summary>
    internal static CompressionProfile GetCompressionProfile(CompressionPreset preset)
    {
        var processors = Math.Max(1, Environment.ProcessorCount);
        return preset switch
        {
            CompressionPreset.TresRapide => new CompressionProfile(8 * 1024 * 1024, 1, 22, Math.Clamp(processors - 1, 1, 8), Math.Clamp((processors - 1) * 2, 2, 16), true),
            CompressionPreset.Rapide => new CompressionProfile(4 * 1024 * 1024, 3, 22, Math.Clamp(processors - 1, 1, 6), Math.Clamp((processors - 1) * 2, 2, 12), true),
            CompressionPreset.Equilibre => new CompressionProfile(2 * 1024 * 1024, 6, 22, Math.Clamp(processors / 2, 1, 4), Math.Clamp(processors, 2, 8), false),
            _ => new CompressionProfile(1024 * 1024, 11, 24, Math.Clamp(processors / 4, 1, 2), Math.Clamp(processors / 2, 2, 4), false)
        };
    }

    /// <summary>
    /// Requires at least one input path. The result counts all files, the referenced chunk ids
    /// including repeats, and the unique chunks actually stored.
    /// </summary>
    public async Task<ArchiveResult> CreateAsync(
        IReadOnlyCollection<string> inputPaths,
        string outputPath,
        CompressionPreset preset,
        string? password,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (inputPaths.Count == 0) throw new ArgumentException("Ajoutez au moins un fichier ou un dossier.", nameof(inputPaths));
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var files = ExpandInputs(inputPaths);
        // Inputs can be non-empty yet expand to nothing, for example a directory tree that holds
        // no files.
        if (files.Count == 0) throw new InvalidOperationException("Aucun fichier exploitable n’a été trouvé.");

        // These original bytes feed both progress and the FAT32 size check, so that check judges
        // the uncompressed size, not the archive's size.
        var totalBytes = files.Sum(file => file.Length);
        ValidateOutputFileSystem(outputPath, totalBytes);
        var profile = GetCompressionProfile(preset);
        var manifest = new ArchiveManifest { FormatVersion = CurrentFormatVersion, ChunkSize = profile.ChunkSize, OriginalBytes = totalBytes };

        // The directory is created before the temporary file is opened, because FileMode.CreateNew
        // needs the parent folder to exist.
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);
        // Writing goes to a sibling .partial file that is renamed only after success. A leftover
        // from an earlier run is deleted first because CreateNew refuses an existing file.
        var temporaryOutput = outputPath + ".partial";
        TryDeleteFile(temporaryOutput);

        // Without a password the salt is empty and the key null; the header still records the salt
        // length, here zero, so ReadSalt can read it back.
        var salt = string.IsNullOrEmpty(password) ? [] : CryptoHelper.CreateSalt();
        byte[]? key = string.IsNullOrEmpty(password) ? null : CryptoHelper.DeriveKey(password, salt);
        // The linked source lets the catch block cancel in-flight chunk tasks even when the
        // caller's token was never cancelled.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var operationToken = linkedCancellation.Token;
        // Holds the hex ids already stored, across all files, so a chunk repeated in another file
        // is stored once.
        var seenChunks = new HashSet<string>(StringComparer.Ordinal);
        // Pending chunk tasks; only this method's loop and WaitForSlot touch the set, never the
        // tasks themselves.
        var activeTasks = new HashSet<Task>();
        // Bounds how many chunks compress at once. MaximumInFlight is a separate bound on how many
        // chunks have been read and are still pending, each holding a rented buffer.
        using var compressionGate = new SemaphoreSlim(profile.WorkerCount, profile.WorkerCount);
        // Serialises every use of the shared writer and stream, including the final manifest write
        // and the header patching.
        using var writeGate = new SemaphoreSlim(1, 1);
        // Updated with Interlocked because chunk tasks report concurrently; duplicate chunks also
        // add to it, so it reaches totalBytes.
        long completedBytes = 0;
        var referencedChunkCount = 0;
        var uniqueChunkCount = 0;

        try
        {
            // Header layout: magic, int32 version, flags byte, int32 chunk size, int32 salt
            // length, salt bytes, then an int32 unique chunk count and an int64 manifest offset,
            // both patched at the end.
            await using (var destination = new FileStream(temporaryOutput, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                BufferSize = 4 * 1024 * 1024,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous
            }))
            {
                // leaveOpen keeps the FileStream alive after the writer is disposed; the outer
                // await using closes the stream.
                using var writer = new BinaryWriter(destination, Encoding.UTF8, leaveOpen: true);

                writer.Write(Magic);
                writer.Write(CurrentFormatVersion);
                writer.Write((byte)(key is null ? 0 : FlagEncrypted));
                writer.Write(profile.ChunkSize);
                writer.Write(salt.Length);
                writer.Write(salt);

                // Both positions are remembered so the zero placeholders written next can be
                // overwritten once the real values are known.
                var chunkCountPosition = destination.Position;
                writer.Write(0);
                var manifestOffsetPosition = destination.Position;
                writer.Write(0L);

                // Removes one finished task and awaits it, so a failed chunk rethrows here and
                // reading stops.
                async Task WaitForSlot()
                {
                    var completed = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(completed);
                    await completed;
                }

                // Owns the rented source buffer from the moment it is called. Each record it
                // writes is a 32-byte hash, an int32 original length, a method byte and a
                // protected blob.
                async Task CompressAndWriteChunkAsync(byte[] sourceBuffer, int sourceLength, byte[] hash, string currentItem, bool forceRaw)
                {
                    // The buffer is ours to return until CompressPooled succeeds. After that the
                    // codec has either wrapped it in the payload or returned it to the pool
                    // itself, so the variable is set to null to avoid returning it twice.
                    var sourceToReturn = sourceBuffer;
                    PooledChunkPayload? payload = null;
                    try
                    {
                        await compressionGate.WaitAsync(operationToken);
                        try
                        {
                            // Compression runs on the thread pool while holding a slot. The slot
                            // is released before waiting for the writer, so a chunk queued for
                            // writing does not block other compressions.
                            payload = await Task.Run(() => PelletixHybridCodec.CompressPooled(sourceBuffer, sourceLength, profile, forceRaw), operationToken);
                            sourceToReturn = null;
                        }
                        finally
                        {
                            compressionGate.Release();
                        }

                        await writeGate.WaitAsync(operationToken);
                        try
                        {
                            // The four fields go out under the lock as one unit, so records from
                            // different tasks never interleave.
                            writer.Write(hash);
                            writer.Write(sourceLength);
                            writer.Write((byte)payload.Method);
                            CryptoHelper.WriteProtectedBlob(writer, payload.Buffer.AsSpan(0, payload.Length), key);
                        }
                        finally
                        {
                            writeGate.Release();
                        }

                        // Counted only after the write, so progress reflects bytes that have
                        // reached the file.
                        var processed = Interlocked.Add(ref completedBytes, sourceLength);
                        progress?.Report(new ArchiveProgress
                        {
                            Stage = "Compression parallèle et écriture",
                            CurrentItem = currentItem,
                            ProcessedBytes = processed,
                            TotalBytes = totalBytes
                        });
                    }
                    finally
                    {
                        // Runs on success, failure and cancellation alike, so no rented array
                        // leaks, whichever step threw.
                        payload?.Dispose();
                        if (sourceToReturn is not null) ArrayPool<byte>.Shared.Return(sourceToReturn);
                    }
                }

                // The manifest keeps the order of this loop, and RestoreFilesAsync writes files in
                // that same order.
                foreach (var file in files)
                {
                    operationToken.ThrowIfCancellationRequested();
                    var entry = new ArchiveFileEntry
                    {
                        RelativePath = NormalizeRelativePath(file.RelativePath),
                        Length = file.Length,
                        LastWriteUtc = file.LastWriteUtc
                    };

                    // Each source closes at the end of its iteration; queued tasks need only their
                    // own rented buffers, not the stream.
                    await using var source = new FileStream(file.FullPath, new FileStreamOptions
                    {
                        Mode = FileMode.Open,
                        Access = FileAccess.Read,
                        Share = FileShare.Read,
                        BufferSize = profile.ChunkSize,
                        Options = FileOptions.SequentialScan | FileOptions.Asynchronous
                    });

                    while (true)
                    {
                        operationToken.ThrowIfCancellationRequested();
                        while (activeTasks.Count >= profile.MaximumInFlight) await WaitForSlot();

                        // A buffer is rented only after the throttle above has brought pending
                        // tasks below MaximumInFlight.
                        var buffer = ArrayPool<byte>.Shared.Rent(profile.ChunkSize);
                        int bytesRead;
                        try
                        {
                            // Fills the buffer up to ChunkSize unless the file ends, so every
                            // chunk but a file's last is exactly ChunkSize long and identical
                            // content lines up for deduplication.
                            bytesRead = await ReadChunkAsync(source, buffer, profile.ChunkSize, operationToken);
                        }
                        catch
                        {
                            // The buffer has not yet been handed to a task, so a read failure must
                            // return it here.
                            ArrayPool<byte>.Shared.Return(buffer);
                            throw;
                        }
                        // End of file. An empty file stops here on the first pass with no chunk
                        // ids and is restored as a zero-length file.
                        if (bytesRead == 0)
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                            break;
                        }

                        // The hash covers only the bytes read. The rented buffer can be larger
                        // than ChunkSize and may hold stale data past bytesRead. With a password
                        // it is keyed (HMAC-SHA256 under the archive key), since the chunk records
                        // are stored in the clear and a plain hash would confirm known content.
                        var hash = key is null ? SHA256.HashData(buffer.AsSpan(0, bytesRead)) : HMACSHA256.HashData(key, buffer.AsSpan(0, bytesRead));
                        var hashHex = Convert.ToHexString(hash);
                        // Every chunk id is listed in file order, repeats included; restoration
                        // concatenates this list.
                        entry.ChunkIds.Add(hashHex);
                        referencedChunkCount++;

                        // Add returns false for an id already stored, so the buffer is released at
                        // once and only progress advances.
                        if (!seenChunks.Add(hashHex))
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                            var processed = Interlocked.Add(ref completedBytes, bytesRead);
                            progress?.Report(new ArchiveProgress
                            {
                                Stage = "Déduplication",
                                CurrentItem = entry.RelativePath,
                                ProcessedBytes = processed,
                                TotalBytes = totalBytes
                            });
                            continue;
                        }

                        uniqueChunkCount++;
                        // Decided per chunk from the file's extension; only the Maximum preset
                        // tries to compress already-compressed media and archives.
                        var forceRaw = preset != CompressionPreset.Maximum && AlreadyCompressedExtensions.Contains(Path.GetExtension(file.FullPath));
                        // Not awaited here: the task runs concurrently and is collected later by
                        // WaitForSlot or WhenAll.
                        var task = CompressAndWriteChunkAsync(buffer, bytesRead, hash, entry.RelativePath, forceRaw);
                        activeTasks.Add(task);
                    }

                    manifest.Files.Add(entry);
                }

                // All records must be on disk before the manifest offset is taken; WhenAll
                // rethrows any failure into the catch block below.
                if (activeTasks.Count > 0)
                {
                    await Task.WhenAll(activeTasks);
                    activeTasks.Clear();
                }

                operationToken.ThrowIfCancellationRequested();
                // No chunk task is left at this point, but the writer is still used only under the
                // gate.
                await writeGate.WaitAsync(operationToken);
                long manifestOffset;
                long endPosition;
                try
                {
                    // Flushing before reading Position makes the manifest offset point just past
                    // the last chunk record.
                    writer.Flush();
                    manifestOffset = destination.Position;

                    var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
                    // The manifest is always compressed with the Equilibre profile, whatever
                    // preset was chosen for the chunks.
                    var (manifestPayload, manifestMethod) = PelletixHybridCodec.Compress(manifestBytes, CompressionPreset.Equilibre);
                    // Manifest layout: method byte, int32 uncompressed length, protected blob.
                    // This order differs from a chunk record's length-then-method order, and both
                    // readers mirror it.
                    writer.Write((byte)manifestMethod);
                    writer.Write(manifestBytes.Length);
                    CryptoHelper.WriteProtectedBlob(writer, manifestPayload, key);
                    writer.Flush();
                    endPosition = destination.Position;

                    // Seeks back to patch the placeholders, then returns to the end so the final
                    // flush happens at the true end of the file.
                    destination.Position = chunkCountPosition;
                    writer.Write(uniqueChunkCount);
                    destination.Position = manifestOffsetPosition;
                    writer.Write(manifestOffset);
                    writer.Flush();
                    destination.Position = endPosition;
                }
                finally
                {
                    writeGate.Release();
                }

                writer.Flush();
                await destination.FlushAsync(operationToken);
            }

            // Runs after the await using block has closed the file; an existing archive at
            // outputPath is replaced only now, once the new one is complete.
            File.Move(temporaryOutput, outputPath, overwrite: true);
            var archiveBytes = new FileInfo(outputPath).Length;
            progress?.Report(new ArchiveProgress { Stage = "Terminé", ProcessedBytes = totalBytes, TotalBytes = totalBytes });
            return new ArchiveResult
            {
                OriginalBytes = totalBytes,
                ArchiveBytes = archiveBytes,
                FileCount = files.Count,
                UniqueChunkCount = uniqueChunkCount,
                ReferencedChunkCount = referencedChunkCount,
                ChunkSize = profile.ChunkSize,
                WorkerCount = profile.WorkerCount
            };
        }
        catch
        {
            // Cancels the pending tasks, then waits for all of them so none is still writing or
            // holding a buffer when the partial file is deleted. Their exceptions are swallowed,
            // and the original exception is rethrown.
            linkedCancellation.Cancel();
            if (activeTasks.Count > 0)
            {
                try { await Task.WhenAll(activeTasks); } catch { /* Cancellation fully observed. */ }
            }
            TryDeleteFile(temporaryOutput);
            throw;
        }
        finally
        {
            // The derived key is zeroed on every exit path.
            if (key is not null) key.AsSpan().Clear();
        }
    }

    /// <summary>
    /// Creates the output directory first, before any check on the archive, then reads the 8-byte
    /// magic and the version.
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
        Directory.CreateDirectory(outputDirectory);

        await using var source = new FileStream(archivePath, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            BufferSize = 4 * 1024 * 1024,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous
        });
        using var reader = new BinaryReader(source, Encoding.UTF8, leaveOpen: true);

        // ReadBytes returns fewer bytes on a short file; that result matches neither magic and is
        // rejected.
        var magic = reader.ReadBytes(Magic.Length);
        var isNative = magic.SequenceEqual(Magic);
        var isLegacy = magic.SequenceEqual(LegacyMagic);
        if (!isNative && !isLegacy) throw new InvalidDataException("Ce fichier n’est pas une archive ZalviLin valide.");

        var formatVersion = reader.ReadInt32();
        // Both readers continue from the current position, just after the version field.
        return formatVersion switch
        {
            1 => await ExtractV1Async(source, reader, archivePath, outputDirectory, password, progress, cancellationToken),
            2 or 3 or 4 => await ExtractV2Async(source, reader, archivePath, outputDirectory, password, progress, cancellationToken),
            _ => throw new NotSupportedException($"Version d’archive non prise en charge : {formatVersion}.")
        };
    }

    /// <summary>
    /// Reads versions 2 to 4 in the layout CreateAsync writes: chunk records first, then the
    /// manifest at the offset stored in the header.
    /// </summary>
    private static async Task<ArchiveResult> ExtractV2Async(
        FileStream source,
        BinaryReader reader,
        string archivePath,
        string outputDirectory,
        string? password,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        var flags = reader.ReadByte();
        var chunkSize = reader.ReadInt32();
        // The chunk size is checked against 64 KiB to 64 MiB before any use.
        if (chunkSize is < 64 * 1024 or > 64 * 1024 * 1024) throw new InvalidDataException("Taille de bloc invalide.");

        byte[]? key = null;
        // Each extraction gets its own folder under the system temp path, and finally removes it.
        var tempRoot = Path.Combine(Path.GetTempPath(), "ZalviLin", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        try
        {
            // The salt is read even for an unencrypted archive, where its length is zero, to keep
            // the stream aligned.
            var salt = ReadSalt(reader);
            if ((flags & FlagEncrypted) != 0)
            {
                // A missing password fails here; a wrong password is detected only when the first
                // protected blob fails to open.
                if (string.IsNullOrEmpty(password)) throw new UnauthorizedAccessException("Cette archive est chiffrée. Saisissez son mot de passe.");
                key = CryptoHelper.DeriveKey(password, salt);
            }

            var chunkCount = reader.ReadInt32();
            var manifestOffset = reader.ReadInt64();
            var chunkRecordsOffset = source.Position;
            // Range checks come before any allocation: the count also sizes the dictionary, and
            // the manifest must lie between the records and the end of the file.
            if (chunkCount is < 0 or > 50_000_000) throw new InvalidDataException("Nombre de blocs invalide.");
            if (manifestOffset < chunkRecordsOffset || manifestOffset >= source.Length) throw new InvalidDataException("Position du manifeste invalide.");

            // The manifest is read first, then the stream seeks back to the records.
            source.Position = manifestOffset;
            var manifestMethod = (StoredChunkMethod)reader.ReadByte();
            var manifestOriginalLength = reader.ReadInt32();
            var manifestPayload = ReadProtectedBlobWithFriendlyError(reader, key);
            var manifestBytes = PelletixHybridCodec.Decompress(manifestPayload, manifestOriginalLength, manifestMethod);
            var manifest = JsonSerializer.Deserialize<ArchiveManifest>(manifestBytes, JsonOptions)
                ?? throw new InvalidDataException("Manifeste d’archive illisible.");

            source.Position = chunkRecordsOffset;
            var chunkPaths = new Dictionary<string, string>(chunkCount, StringComparer.Ordinal);
            for (var index = 0; index < chunkCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The stored id is the raw 32-byte hash; its hex form is the key the manifest
                // uses.
                var hashBytes = ReadExactly(reader, SHA256.HashSizeInBytes);
                var chunkId = Convert.ToHexString(hashBytes);
                var originalLength = reader.ReadInt32();
                var method = (StoredChunkMethod)reader.ReadByte();
                var payload = ReadProtectedBlobWithFriendlyError(reader, key);
                var data = PelletixHybridCodec.Decompress(payload, originalLength, method);
                // Without a password the plain SHA-256 must match; with one, the HMAC is checked
                // first.
                var actualHash = key is null ? SHA256.HashData(data) : HMACSHA256.HashData(key, data);
                // Password archives written before keyed ids carry the plain SHA-256 of the chunk.
                if (key is not null && !CryptographicOperations.FixedTimeEquals(hashBytes, actualHash)) actualHash = SHA256.HashData(data);
                if (!CryptographicOperations.FixedTimeEquals(hashBytes, actualHash))
                    throw new InvalidDataException("Contrôle d’intégrité échoué : un bloc est endommagé.");

                // Verified data goes to a temp file named by its id, so memory holds one chunk at
                // a time while the disk holds all unique chunks.
                var chunkTempPath = Path.Combine(tempRoot, chunkId + ".raw");
                await File.WriteAllBytesAsync(chunkTempPath, data, cancellationToken);
                // Dictionary.Add throws on a repeated id; the writer stores each id once, so its
                // archives never contain one.
                chunkPaths.Add(chunkId, chunkTempPath);
                // Progress covers the record region only; Math.Max keeps the total positive when
                // there are no records.
                progress?.Report(new ArchiveProgress
                {
                    Stage = "Lecture et vérification",
                    CurrentItem = $"Bloc {index + 1:N0}/{chunkCount:N0}",
                    ProcessedBytes = source.Position - chunkRecordsOffset,
                    TotalBytes = Math.Max(1, manifestOffset - chunkRecordsOffset)
                });
            }

            await RestoreFilesAsync(manifest, chunkPaths, outputDirectory, progress, cancellationToken);
            // chunkCount is the stored unique count, and chunkSize is reported as read from the
            // header.
            return CreateExtractionResult(archivePath, manifest, chunkCount, chunkSize);
        }
        finally
        {
            if (key is not null) key.AsSpan().Clear();
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>
    /// In the version 1 layout, the manifest comes straight after the salt, followed by an int32
    /// chunk count and then records whose id is a length-prefixed string instead of raw hash bytes.
    /// </summary>
    private static async Task<ArchiveResult> ExtractV1Async(
        FileStream source,
        BinaryReader reader,
        string archivePath,
        string outputDirectory,
        string? password,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        var flags = reader.ReadByte();
        var chunkSize = reader.ReadInt32();
        byte[]? key = null;
        var tempRoot = Path.Combine(Path.GetTempPath(), "ZalviLin", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        try
        {
            var salt = ReadSalt(reader);
            if ((flags & FlagEncrypted) != 0)
            {
                if (string.IsNullOrEmpty(password)) throw new UnauthorizedAccessException("Cette archive est chiffrée. Saisissez son mot de passe.");
                key = CryptoHelper.DeriveKey(password, salt);
            }

            var manifestMethod = (StoredChunkMethod)reader.ReadByte();
            var manifestOriginalLength = reader.ReadInt32();
            var manifestPayload = ReadProtectedBlobWithFriendlyError(reader, key);
            var manifestBytes = PelletixHybridCodec.Decompress(manifestPayload, manifestOriginalLength, manifestMethod);
            var manifest = JsonSerializer.Deserialize<ArchiveManifest>(manifestBytes, JsonOptions)
                ?? throw new InvalidDataException("Manifeste d’archive illisible.");

            var chunkCount = reader.ReadInt32();
            if (chunkCount is < 0 or > 50_000_000) throw new InvalidDataException("Nombre de blocs invalide.");
            var archiveLength = source.Length;
            var chunkPaths = new Dictionary<string, string>(chunkCount, StringComparer.Ordinal);

            for (var index = 0; index < chunkCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunkId = reader.ReadString();
                var originalLength = reader.ReadInt32();
                var method = (StoredChunkMethod)reader.ReadByte();
                var payload = ReadProtectedBlobWithFriendlyError(reader, key);
                var data = PelletixHybridCodec.Decompress(payload, originalLength, method);
                // Version 1 ids are plain SHA-256 in hex, with or without a password, and are
                // compared ordinally.
                var actualChunkId = Convert.ToHexString(SHA256.HashData(data));
                if (!string.Equals(chunkId, actualChunkId, StringComparison.Ordinal))
                    throw new InvalidDataException("Contrôle d’intégrité échoué : un bloc est endommagé.");

                var chunkTempPath = Path.Combine(tempRoot, chunkId + ".raw");
                await File.WriteAllBytesAsync(chunkTempPath, data, cancellationToken);
                chunkPaths.Add(chunkId, chunkTempPath);
                // Progress here is the absolute stream position against the file length, since the
                // records run to the end of the file.
                progress?.Report(new ArchiveProgress
                {
                    Stage = "Lecture et vérification",
                    CurrentItem = $"Bloc {index + 1:N0}/{chunkCount:N0}",
                    ProcessedBytes = source.Position,
                    TotalBytes = archiveLength
                });
            }

            await RestoreFilesAsync(manifest, chunkPaths, outputDirectory, progress, cancellationToken);
            return CreateExtractionResult(archivePath, manifest, chunkCount, chunkSize);
        }
        finally
        {
            if (key is not null) key.AsSpan().Clear();
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>
    /// Rebuilds files one at a time in manifest order from the verified temp chunks; an id missing
    /// from chunkPaths aborts with InvalidDataException.
    /// </summary>
    private static async Task RestoreFilesAsync(
        ArchiveManifest manifest,
        IReadOnlyDictionary<string, string> chunkPaths,
        string outputDirectory,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        long restoredBytes = 0;
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rejects any entry that would resolve outside the output folder before anything is
            // created.
            var destinationPath = GetSafeDestinationPath(outputDirectory, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

            // FileMode.Create truncates an existing file with the same name.
            await using var output = new FileStream(destinationPath, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                BufferSize = 4 * 1024 * 1024,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous
            });

            foreach (var chunkId in file.ChunkIds)
            {
                if (!chunkPaths.TryGetValue(chunkId, out var chunkTempPath))
                    throw new InvalidDataException("Bloc manquant : " + chunkId + ".");

                await using var chunkStream = new FileStream(chunkTempPath, new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read,
                    BufferSize = 4 * 1024 * 1024,
                    Options = FileOptions.SequentialScan | FileOptions.Asynchronous
                });
                await chunkStream.CopyToAsync(output, 4 * 1024 * 1024, cancellationToken);
            }

            // Forces the size to the manifest length after concatenation, trimming any excess or
            // padding with zeros.
            output.SetLength(file.Length);
            await output.FlushAsync(cancellationToken);
            // Set after the final flush, so the writes do not overwrite the stored timestamp.
            File.SetLastWriteTimeUtc(destinationPath, file.LastWriteUtc);
            restoredBytes += file.Length;
            progress?.Report(new ArchiveProgress
            {
                Stage = "Restauration des fichiers",
                CurrentItem = file.RelativePath,
                ProcessedBytes = restoredBytes,
                TotalBytes = manifest.OriginalBytes
            });
        }
        progress?.Report(new ArchiveProgress { Stage = "Terminé", ProcessedBytes = manifest.OriginalBytes, TotalBytes = manifest.OriginalBytes });
    }

    /// <summary>
    /// WorkerCount is 1 because extraction runs sequentially; ReferencedChunkCount counts every id
    /// in every file, repeats included.
    /// </summary>
    private static ArchiveResult CreateExtractionResult(string archivePath, ArchiveManifest manifest, int chunkCount, int chunkSize)
        => new()
        {
            OriginalBytes = manifest.OriginalBytes,
            ArchiveBytes = new FileInfo(archivePath).Length,
            FileCount = manifest.Files.Count,
            UniqueChunkCount = chunkCount,
            ReferencedChunkCount = manifest.Files.Sum(file => file.ChunkIds.Count),
            ChunkSize = chunkSize,
            WorkerCount = 1
        };

    private static byte[] ReadSalt(BinaryReader reader)
    {
        var saltLength = reader.ReadInt32();
        // Accepts 0 to 64 bytes; zero is normal for an unencrypted archive.
        if (saltLength is < 0 or > 64) throw new InvalidDataException("En-tête de chiffrement invalide.");
        return ReadExactly(reader, saltLength);
    }

    /// <summary>
    /// A blob that fails to open is reported as a wrong password or an altered archive, with the
    /// cryptographic exception kept as the inner exception.
    /// </summary>
    private static byte[] ReadProtectedBlobWithFriendlyError(BinaryReader reader, byte[]? key)
    {
        try
        {
            return CryptoHelper.ReadProtectedBlob(reader, key);
        }
        catch (CryptographicException ex)
        {
            throw new UnauthorizedAccessException("Mot de passe incorrect ou archive altérée.", ex);
        }
    }

    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        // ReadBytes returns a shorter array at the end of the stream instead of throwing, hence
        // the length check.
        var buffer = reader.ReadBytes(count);
        if (buffer.Length != count) throw new EndOfStreamException("Archive incomplète ou endommagée.");
        return buffer;
    }

    /// <summary>
    /// A file input keeps only its name, while a directory input prefixes each file with the
    /// directory's own name, so C:\data\photos yields entries like "photos/trip/a.jpg". Empty
    /// subdirectories are not recorded, blank paths are skipped, and a path that no longer exists
    /// throws.
    /// </summary>
    internal static List<InputFile> ExpandInputs(IEnumerable<string> inputPaths)
    {
        var files = new List<InputFile>();
        // Compared ignoring case, so "A.txt" and "a.txt" from different inputs count as a
        // collision and one is renamed.
        var usedRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddFile(string fullPath, string relativePath)
        {
            var info = new FileInfo(fullPath);
            relativePath = MakeUniqueRelativePath(relativePath, usedRelativePaths);
            files.Add(new InputFile
            {
                FullPath = info.FullName,
                RelativePath = relativePath,
                Length = info.Length,
                LastWriteUtc = info.LastWriteTimeUtc
            });
        }

        foreach (var inputPath in inputPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            var fullPath = Path.GetFullPath(inputPath);
            if (File.Exists(fullPath))
            {
                AddFile(fullPath, Path.GetFileName(fullPath));
                continue;
            }

            if (Directory.Exists(fullPath))
            {
                var baseName = new DirectoryInfo(fullPath).Name;
                foreach (var filePath in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(fullPath, filePath);
                    AddFile(filePath, Path.Combine(baseName, relative));
                }
                continue;
            }

            throw new FileNotFoundException("Le chemin sélectionné n’existe plus.", inputPath);
        }

        return files;
    }

    /// <summary>
    /// Adds a counter before the last extension until the name is free: a second "report.txt"
    /// becomes "report (2).txt", a third "report (3).txt", and a duplicate "docs/x.tar.gz" becomes
    /// "docs/x.tar (2).gz", because only the final suffix counts as the extension.
    /// </summary>
    private static string MakeUniqueRelativePath(string candidate, HashSet<string> used)
    {
        candidate = NormalizeRelativePath(candidate);
        if (used.Add(candidate)) return candidate;

        // The directory part is converted back to forward slashes so the rebuilt path stays in
        // normalized form.
        var directory = Path.GetDirectoryName(candidate)?.Replace('\\', '/') ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(candidate);
        var extension = Path.GetExtension(candidate);
        var counter = 2;
        while (true)
        {
            var variant = $"{name} ({counter}){extension}";
            var unique = string.IsNullOrEmpty(directory) ? variant : directory + "/" + variant;
            if (used.Add(unique)) return unique;
            counter++;
        }
    }

    /// <summary>
    /// Uses forward slashes only and drops any leading slash, so stored paths stay relative.
    /// </summary>
    private static string NormalizeRelativePath(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// ReadAsync may return fewer bytes than requested, so the loop keeps reading; the total falls
    /// short only at the end of the stream.
    /// </summary>
    private static async Task<int> ReadChunkAsync(Stream stream, byte[] buffer, int requestedLength, CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < requestedLength)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, requestedLength - total), cancellationToken);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Resolves the entry against the root, collapsing any "..", then requires the result to start
    /// with the root plus a separator. With root C:\out, "../x" resolves to C:\x and is rejected; a
    /// rooted entry fails too, because Path.Combine keeps it unchanged; an entry that resolves to
    /// the root itself also fails.
    /// </summary>
    internal static string GetSafeDestinationPath(string rootDirectory, string relativePath)
    {
        var root = Path.GetFullPath(rootDirectory);
        var combined = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Chemin dangereux détecté dans l’archive.");
        return combined;
    }

    /// <summary>
    /// uint.MaxValue, 4,294,967,295 bytes.
    /// </summary>
    private const long Fat32MaximumFileSize = uint.MaxValue;

    /// <summary>
    /// Throws only for a ready FAT32 drive when the original bytes exceed that limit. A root
    /// DriveInfo rejects, or a drive that cannot be queried, skips the check.
    /// </summary>
    private static void ValidateOutputFileSystem(string outputPath, long originalBytes)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(outputPath));
            if (string.IsNullOrWhiteSpace(root)) return;
            var drive = new DriveInfo(root);
            if (drive.IsReady &&
                string.Equals(drive.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase) &&
                originalBytes > Fat32MaximumFileSize)
            {
                throw new NotSupportedException("Le disque de destination est en FAT32 et ne peut pas contenir un fichier supérieur à 4 Go. Utilisez NTFS ou exFAT pour une archive de 100 Go ou plus.");
            }
        }
        catch (ArgumentException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Swallows all errors, so a leftover temp directory never fails the operation.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { /* Temporary directory cleanup is best-effort. */ }
    }

    /// <summary>
    /// Swallows all errors the same way; it is called before creation and after a failed creation.
    /// </summary>
    internal static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* Cancellation cleanup can race with the operating system. */ }
    }
}
