/*
 * Runs ArchiveService end to end on .alzcx archives. Most tests build files in a TempFolder, call
 * CreateAsync and then ExtractAsync, and compare the restored tree, counts and byte totals. Other
 * tests use BinaryWriter to write archives by hand in older layouts, which ExtractAsync must still
 * read. The rest flip a byte to trip the integrity check or cancel creation before it starts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalviLin.Core.Tests;

public sealed class ArchiveServiceTests
{
    private readonly ArchiveService _service = new();

    [Theory]
    [InlineData(CompressionPreset.TresRapide)]
    [InlineData(CompressionPreset.Rapide)]
    [InlineData(CompressionPreset.Equilibre)]
    [InlineData(CompressionPreset.Maximum)]
    public async Task CreateThenExtract_RestoresTheTreeAndStoresIdenticalChunksOnce(CompressionPreset preset)
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);
        var archive = temp.Combine("out.alzcx");

        // a.bin and sub/copy.bin hold the same 200,000 bytes, so their chunks hash alike and are
        // stored once. That is why UniqueChunkCount must fall below ReferencedChunkCount.
        var created = await _service.CreateAsync([source], archive, preset, null, null, CancellationToken.None);
        var extracted = await _service.ExtractAsync(archive, temp.Combine("out"), null, null, CancellationToken.None);

        Assert.Equal(3, created.FileCount);
        Assert.True(created.UniqueChunkCount < created.ReferencedChunkCount);
        Assert.Equal(created.OriginalBytes, extracted.OriginalBytes);
        // Extraction recreates the source folder by name under out, hence the docs segment.
        // compareTimes checks that the write time set on a.bin comes back.
        TestFiles.AssertSameTree(source, temp.Combine("out", "docs"), compareTimes: true);
    }

    [Fact]
    public async Task PasswordArchive_OpensOnlyWithItsPassword()
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);
        var archive = temp.Combine("secret.alzcx");
        await _service.CreateAsync([source], archive, CompressionPreset.Rapide, "motdepasse", null, CancellationToken.None);

        // a.bin is one chunk: its plain SHA-256 must not stand in the archive.
        var plainHash = SHA256.HashData(File.ReadAllBytes(Path.Combine(source, "a.bin")));
        // IndexOf on the span searches for the whole 32-byte sequence, and -1 means it appears
        // nowhere in the file.
        Assert.Equal(-1, File.ReadAllBytes(archive).AsSpan().IndexOf(plainHash));
        await _service.ExtractAsync(archive, temp.Combine("out"), "motdepasse", null, CancellationToken.None);
        TestFiles.AssertSameTree(source, temp.Combine("out", "docs"));

        // A missing password and a wrong one must both fail with UnauthorizedAccessException
        // rather than a data error.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            _service.ExtractAsync(archive, temp.Combine("none"), null, null, CancellationToken.None));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            _service.ExtractAsync(archive, temp.Combine("wrong"), "mauvais", null, CancellationToken.None));
    }

    [Fact]
    public async Task Extract_RefusesAFileThatIsNoArchive()
    {
        using var temp = new TempFolder();
        var path = temp.Combine("notes.alzcx");
        // Plain text with the archive's extension: the extension alone must not get it accepted.
        File.WriteAllText(path, "juste du texte, pas une archive");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _service.ExtractAsync(path, temp.Combine("out"), null, null, CancellationToken.None));
    }

    [Fact]
    public async Task Extract_FailsTheIntegrityCheckOnAnAlteredChunk()
    {
        using var temp = new TempFolder();
        var input = temp.Combine("random.bin");
        // Random bytes are stored raw, so the altered byte lands in the chunk payload as is.
        File.WriteAllBytes(input, Random.Shared.GetItems(Enumerable.Range(0, 256).Select(value => (byte)value).ToArray(), 100_000));
        var archive = temp.Combine("random.alzcx");
        await _service.CreateAsync([input], archive, CompressionPreset.TresRapide, null, null, CancellationToken.None);

        // Header (33 bytes), then the first chunk record: hash (32), length (4), method (1),
        // payload length (4), payload.
        var bytes = File.ReadAllBytes(archive);
        // The 33 header bytes plus 41 for hash, length, method and payload length (32+4+1+4) put
        // offset 74 at the start of the payload. Byte 500 of the payload is XORed with 0xFF, so
        // its value always changes.
        bytes[33 + 41 + 500] ^= 0xFF;
        File.WriteAllBytes(archive, bytes);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            _service.ExtractAsync(archive, temp.Combine("out"), null, null, CancellationToken.None));
        // The message must mention integrity, so the failure has to come from the hash check and
        // not from a parse error.
        Assert.Contains("intégrité", error.Message);
    }

    [Fact]
    public async Task Extract_ReadsALegacyVersionOneArchive()
    {
        using var temp = new TempFolder();
        var content = Encoding.UTF8.GetBytes("Bonjour ZalviLin\nligne deux\n");
        // Convert.ToHexString gives uppercase hex. The manifest and the chunk record both carry
        // this same string, which is how version 1 links a file to its chunk.
        var chunkId = Convert.ToHexString(SHA256.HashData(content));
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            formatVersion = 1,
            chunkSize = 65536,
            originalBytes = content.Length,
            files = new[] { new { relativePath = "dossier/readme.txt", length = content.Length, lastWriteUtc = new DateTime(2019, 5, 6, 7, 8, 9, DateTimeKind.Utc), chunkIds = new[] { chunkId } } }
        });

        // Layout read by ExtractV1Async: magic, version, flags, chunk size, salt, the manifest
        // (method, length, blob), then the chunk count and each chunk with its id as a string.
        var archive = temp.Combine("ancien.acx");
        using (var writer = new BinaryWriter(File.Create(archive), Encoding.UTF8))
        {
            writer.Write(Encoding.ASCII.GetBytes("ALGCMP01"));
            writer.Write(1);
            writer.Write((byte)0);
            writer.Write(65536);
            // An empty salt, then method 0 with the manifest length written twice ahead of the raw
            // manifest bytes.
            writer.Write(0);
            writer.Write((byte)0);
            writer.Write(manifest.Length);
            writer.Write(manifest.Length);
            writer.Write(manifest);
            writer.Write(1);
            // BinaryWriter writes the id with a 7-bit encoded length prefix, whereas the later
            // layout stores a raw 32-byte hash.
            writer.Write(chunkId);
            writer.Write(content.Length);
            writer.Write((byte)0);
            writer.Write(content.Length);
            writer.Write(content);
        }

        var result = await _service.ExtractAsync(archive, temp.Combine("out"), null, null, CancellationToken.None);

        Assert.Equal(1, result.FileCount);
        var restored = temp.Combine("out", "dossier", "readme.txt");
        Assert.Equal(content, File.ReadAllBytes(restored));
        Assert.Equal(new DateTime(2019, 5, 6, 7, 8, 9, DateTimeKind.Utc), File.GetLastWriteTimeUtc(restored));
    }

    [Fact]
    public async Task Extract_ReadsAPasswordArchiveWithPlainChunkIds()
    {
        // Password archives written before keyed chunk ids carry each chunk's plain SHA-256.
        using var temp = new TempFolder();
        var content = Encoding.UTF8.GetBytes("Bonjour ZalviLin\nligne deux\n");
        var hash = SHA256.HashData(content);
        var salt = RandomNumberGenerator.GetBytes(16);
        // The key uses the parameters the reader derives with: PBKDF2-SHA256 over the 16-byte
        // salt, 250,000 iterations, and 32 bytes for AES-256-GCM.
        var key = Rfc2898DeriveBytes.Pbkdf2("motdepasse", salt, 250_000, HashAlgorithmName.SHA256, 32);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            formatVersion = 4,
            chunkSize = 65536,
            originalBytes = content.Length,
            files = new[] { new { relativePath = "readme.txt", length = content.Length, lastWriteUtc = DateTime.UtcNow, chunkIds = new[] { Convert.ToHexString(hash) } } }
        });

        // Layout read by ExtractV2Async: header, chunk records (hash, length, method, blob), then
        // the manifest (method, length, blob); a blob is nonce, tag, length and ciphertext.
        var archive = temp.Combine("ancien.alzcx");
        using (var writer = new BinaryWriter(File.Create(archive), Encoding.UTF8))
        {
            // Each blob gets its own random 12-byte nonce. The 16-byte tag comes before the
            // ciphertext length, and GCM ciphertext is as long as the plaintext.
            void WriteBlob(byte[] data)
            {
                var (nonce, tag, ciphertext) = (RandomNumberGenerator.GetBytes(12), new byte[16], new byte[data.Length]);
                using var aes = new AesGcm(key, 16);
                aes.Encrypt(nonce, data, ciphertext, tag);
                writer.Write(nonce);
                writer.Write(tag);
                writer.Write(ciphertext.Length);
                writer.Write(ciphertext);
            }

            writer.Write(Encoding.ASCII.GetBytes("ALZCX001"));
            writer.Write(4);
            // Unlike the version 1 sample, the flags byte is 1 and a length-prefixed 16-byte salt
            // follows the chunk size.
            writer.Write((byte)1);
            writer.Write(65536);
            writer.Write(salt.Length);
            writer.Write(salt);
            writer.Write(1);
            // The manifest offset is not known until the chunk is written. So a zero long is
            // written here as a placeholder and overwritten at the end by seeking back.
            var manifestOffsetPosition = writer.BaseStream.Position;
            writer.Write(0L);
            writer.Write(hash);
            writer.Write(content.Length);
            writer.Write((byte)0);
            WriteBlob(content);
            var manifestOffset = writer.BaseStream.Position;
            writer.Write((byte)0);
            writer.Write(manifest.Length);
            WriteBlob(manifest);
            writer.BaseStream.Position = manifestOffsetPosition;
            writer.Write(manifestOffset);
        }

        await _service.ExtractAsync(archive, temp.Combine("out"), "motdepasse", null, CancellationToken.None);

        Assert.Equal(content, File.ReadAllBytes(temp.Combine("out", "readme.txt")));
    }

    [Fact]
    public async Task Create_ReportsEachChunkThenTermine()
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);
        var progress = new ProgressLog();

        await _service.CreateAsync([source], temp.Combine("suivi.alzcx"), CompressionPreset.Rapide, null, progress, CancellationToken.None);

        // Progress names the current item by its path from the source's parent, with forward
        // slashes.
        Assert.Contains(progress.Reports, report => report.CurrentItem == "docs/a.bin");
        // ConcurrentQueue keeps enqueue order, so Last is the final report, which must be the
        // finishing stage at 100 percent.
        Assert.Equal(("Terminé", 100), (progress.Reports.Last().Stage, progress.Reports.Last().Percent));
    }

    [Fact]
    public async Task CancelledCreation_LeavesNoArchiveBehind()
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);
        var archive = temp.Combine("annule.alzcx");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.CreateAsync([source], archive, CompressionPreset.Rapide, null, null, new CancellationToken(canceled: true)));

        Assert.False(File.Exists(archive));
        // Neither the final archive nor its .partial working file may remain.
        Assert.False(File.Exists(archive + ".partial"));
    }
}
