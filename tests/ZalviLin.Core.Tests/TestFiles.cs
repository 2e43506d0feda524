using System.Collections.Concurrent;

namespace ZalviLin.Core.Tests;

/// <summary>
/// A fresh folder under the temp directory, removed with its content on Dispose.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalvilin-tests", Guid.NewGuid().ToString("N"))).FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class TestFiles
{
    /// <summary>
    /// The shared sample archives sit in shared/testdata beside the project's root.
    /// </summary>
    public static string Sample(string name)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(directory.FullName, "ZalviLin.slnx")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("Racine du projet introuvable.");
        return System.IO.Path.Combine(directory.FullName, "..", "shared", "testdata", name);
    }

    /// <summary>
    /// A folder "docs" holding a file, the same bytes again in a subfolder, and an empty file.
    /// </summary>
    public static string CreateSourceTree(TempFolder temp)
    {
        var root = Directory.CreateDirectory(temp.Combine("docs", "sub")).Parent!.FullName;
        var data = Enumerable.Range(0, 200_000).Select(index => (byte)(index * 7 % 251)).ToArray();
        File.WriteAllBytes(System.IO.Path.Combine(root, "a.bin"), data);
        File.WriteAllBytes(System.IO.Path.Combine(root, "sub", "copy.bin"), data);
        File.WriteAllText(System.IO.Path.Combine(root, "empty.txt"), "");
        File.SetLastWriteTimeUtc(System.IO.Path.Combine(root, "a.bin"), new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc));
        return root;
    }

    public static void AssertSameTree(string expectedRoot, string actualRoot, bool compareTimes = false)
    {
        string[] Names(string root) => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => System.IO.Path.GetRelativePath(root, file)).Order().ToArray();

        Assert.Equal(Names(expectedRoot), Names(actualRoot));
        foreach (var name in Names(expectedRoot))
        {
            var expected = System.IO.Path.Combine(expectedRoot, name);
            var actual = System.IO.Path.Combine(actualRoot, name);
            Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
            if (compareTimes)
                Assert.Equal(File.GetLastWriteTimeUtc(expected), File.GetLastWriteTimeUtc(actual));
        }
    }
}

/// <summary>
/// Keeps every report as it comes; the services may report from several tasks at once.
/// </summary>
internal sealed class ProgressLog : IProgress<ArchiveProgress>
{
    public ConcurrentQueue<ArchiveProgress> Reports { get; } = new();

    public void Report(ArchiveProgress value) => Reports.Enqueue(value);
}
