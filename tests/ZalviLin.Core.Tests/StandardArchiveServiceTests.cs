/*
 * Tests StandardArchiveService on the common formats. Each creatable format except PelletixHybrid
 * makes a round trip, and the shared sample archives must be read back. Wrong passwords, an entry
 * that leaves the target folder, two files for a single-file format, LZH input and early
 * cancellation must each end in a given exception. Samples are located with TestFiles.Sample, and
 * each test works in its own TempFolder.
 */
using System.Security.Cryptography;

namespace ZalviLin.Core.Tests;

public sealed class StandardArchiveServiceTests
{
    private const string Readme = "Bonjour ZalviLin\nligne deux\n";
    private readonly StandardArchiveService _service = new();

    /// <summary>
    /// Makes one theory case for each enum value that CanCreate allows, leaving out PelletixHybrid.
    /// </summary>
    public static TheoryData<ArchiveOutputFormat> CreatableFormats() => new(Enum.GetValues<ArchiveOutputFormat>()
        .Where(format => format != ArchiveOutputFormat.PelletixHybrid && ArchiveFormatInfo.CanCreate(format)));

    [Theory]
    [MemberData(nameof(CreatableFormats))]
    public async Task CreateThenExtract_GivesBackTheSameNamesAndBytes(ArchiveOutputFormat format)
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);
        var single = ArchiveFormatInfo.IsSingleFileCreationFormat(format);
        // Single-file formats such as GZip get a.bin alone, and the others get the whole docs
        // folder.
        var input = single ? Path.Combine(source, "a.bin") : source;
        // The archive name is the input name plus the format's extension, for instance docs.zip
        // for Zip.
        var archive = temp.Combine(Path.GetFileName(input) + ArchiveFormatInfo.GetExtension(format));

        var progress = new ProgressLog();
        var created = await _service.CreateAsync([input], archive, format, CompressionPreset.Equilibre, progress, CancellationToken.None);
        var extracted = await _service.ExtractAsync(archive, temp.Combine("out"), null, null, CancellationToken.None);

        Assert.Equal("Terminé", progress.Reports.Last().Stage);
        // A ChunkSize of 0 shows these formats report no chunking of their own.
        Assert.Equal(0, created.ChunkSize);
        Assert.Equal(created.FileCount, extracted.FileCount);
        Assert.Equal(created.OriginalBytes, extracted.OriginalBytes);
        if (single)
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(temp.Combine("out", "a.bin")));
        else
            TestFiles.AssertSameTree(source, temp.Combine("out", "docs"));
    }

    [Theory]
    [InlineData("secret.zip", "test")]
    [InlineData("secret.7z", "test")]
    [InlineData("readme.txt.Z", null)]
    [InlineData("readme.txt.xz", null)]
    [InlineData("sample.tar.xz", null)]
    [InlineData("sample.cab", null)]
    public async Task Extract_ReadsTheReadmeSamples(string sample, string? password)
    {
        using var temp = new TempFolder();

        await _service.ExtractAsync(TestFiles.Sample(sample), temp.Path, password, null, CancellationToken.None);

        Assert.Equal(Readme, File.ReadAllText(temp.Combine("readme.txt")));
        var numbers = temp.Combine("docs", "numbers.txt");
        // Only the sample archives hold docs/numbers.txt, with the numbers 1 to 2000 one per line.
        if (sample.StartsWith("sample"))
            Assert.Equal(string.Concat(Enumerable.Range(1, 2000).Select(number => number + "\n")), File.ReadAllText(numbers));
    }

    [Fact]
    public async Task Extract_ReadsTheSameFilesFromRarAceAndArj()
    {
        string[]? expected = null;
        // Each sample holds the same three files. The hashes from the first sample, sorted so
        // extraction order does not matter, are stored through ??= and become the expected set for
        // every later sample.
        foreach (var (sample, password) in new[] { ("Rar.rar", null), ("Rar5.rar", null), ("Rar5.encrypted_filesOnly.rar", "test"), ("Ace.store.ace", null), ("Arj.method1.arj", (string?)null) })
        {
            using var temp = new TempFolder();
            var result = await _service.ExtractAsync(TestFiles.Sample(sample), temp.Path, password, null, CancellationToken.None);

            Assert.Equal(3, result.FileCount);
            Assert.Equal(100_926, result.OriginalBytes);
            var hashes = Directory.GetFiles(temp.Path, "*", SearchOption.AllDirectories)
                .Select(file => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))).Order().ToArray();
            expected ??= hashes;
            Assert.Equal(expected, hashes);
        }
    }

    [Theory]
    [InlineData("secret.zip", null)]
    [InlineData("secret.zip", "mauvais")]
    [InlineData("secret.7z", null)]
    [InlineData("secret.7z", "mauvais")]
    [InlineData("Rar5.encrypted_filesOnly.rar", "mauvais")]
    public async Task Extract_WithoutTheRightPassword_IsRefused(string sample, string? password)
    {
        using var temp = new TempFolder();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            _service.ExtractAsync(TestFiles.Sample(sample), temp.Path, password, null, CancellationToken.None));
    }

    [Fact]
    public async Task Extract_KeepsEveryEntryInsideTheFolder()
    {
        using var temp = new TempFolder();
        var archive = temp.Combine("piege.zip");
        // The framework's ZipFile allows an entry named ../evade.txt, which points one level above
        // the target folder.
        using (var zip = System.IO.Compression.ZipFile.Open(archive, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("../evade.txt").Open()))
            writer.Write("dehors");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _service.ExtractAsync(archive, temp.Combine("out"), null, null, CancellationToken.None));
        // Nothing may be written into the parent of out, so the refusal must come before that
        // entry is written.
        Assert.False(File.Exists(temp.Combine("evade.txt")));
    }

    [Fact]
    public async Task CreateSingleFileFormat_RefusesTwoFiles()
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);

        // GZip takes one file, so two inputs must fail with InvalidOperationException and leave no
        // output file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateAsync(
            [Path.Combine(source, "a.bin"), Path.Combine(source, "empty.txt")], temp.Combine("deux.gz"),
            ArchiveOutputFormat.GZip, CompressionPreset.Rapide, null, CancellationToken.None));
        Assert.False(File.Exists(temp.Combine("deux.gz")));
    }

    [Fact]
    public async Task Extract_RefusesLzh()
    {
        using var temp = new TempFolder();
        var archive = temp.Combine("ancien.lzh");
        // A few text bytes under an .lzh name are enough to trigger the refusal, and its message
        // must name LZH.
        File.WriteAllText(archive, "-lh5-");

        var error = await Assert.ThrowsAsync<NotSupportedException>(() =>
            _service.ExtractAsync(archive, temp.Combine("out"), null, null, CancellationToken.None));
        Assert.Contains("LZH", error.Message);
    }

    [Fact]
    public async Task CancelledCreation_LeavesNoFile()
    {
        using var temp = new TempFolder();
        var source = TestFiles.CreateSourceTree(temp);
        var archive = temp.Combine("annule.zip");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.CreateAsync(
            [source], archive, ArchiveOutputFormat.Zip, CompressionPreset.Rapide, null, new CancellationToken(canceled: true)));

        Assert.False(File.Exists(archive));
        Assert.False(File.Exists(archive + ".partial"));
    }
}
