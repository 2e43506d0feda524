/*
 * Checks the static format facts in ArchiveFormatInfo. It covers how EnsureExtension swaps or
 * appends an extension, the open and save dialog filters, and which formats can be created, take a
 * single file, or take a password.
 */
namespace ZalviLin.Core.Tests;

public sealed class ArchiveFormatInfoTests
{
    [Fact]
    public void EnsureExtension_ReplacesAKnownArchiveExtensionWhole()
    {
        // A known extension is dropped whole before the new one goes on, even a two-part one such
        // as .tar.gz. An unknown one like .txt stays, so notes.txt becomes notes.txt.tgz.
        Assert.Equal("x.7z", ArchiveFormatInfo.EnsureExtension("x.zip", ArchiveOutputFormat.SevenZip));
        Assert.Equal("x.zip", ArchiveFormatInfo.EnsureExtension("x.tar.gz", ArchiveOutputFormat.Zip));
        Assert.Equal("notes.txt.tgz", ArchiveFormatInfo.EnsureExtension("notes.txt", ArchiveOutputFormat.Tgz));
        // x.Z becomes x.gz, so the one-letter .Z extension counts as known too.
        Assert.Equal("x.gz", ArchiveFormatInfo.EnsureExtension("x.Z", ArchiveOutputFormat.GZip));
    }

    [Fact]
    public void FormatFacts_TellCallersWhatEachFormatAllows()
    {
        Assert.Equal("Archive ZIP (*.zip)|*.zip", ArchiveFormatInfo.GetSaveFilter(ArchiveOutputFormat.Zip));
        Assert.StartsWith("Archives prises en charge|*.alzcx;*.acx;", ArchiveFormatInfo.GetOpenFilter());
        Assert.False(ArchiveFormatInfo.CanCreate(ArchiveOutputFormat.Rar));
        Assert.True(ArchiveFormatInfo.CanCreate(ArchiveOutputFormat.Tzst));
        Assert.True(ArchiveFormatInfo.IsSingleFileCreationFormat(ArchiveOutputFormat.GZip));
        Assert.False(ArchiveFormatInfo.IsSingleFileCreationFormat(ArchiveOutputFormat.TarGZip));
        Assert.True(ArchiveFormatInfo.SupportsPassword(ArchiveOutputFormat.PelletixHybrid));
        Assert.False(ArchiveFormatInfo.SupportsPassword(ArchiveOutputFormat.Zip));
        // The uppercase .ACX still matches, so the check ignores case.
        Assert.True(ArchiveFormatInfo.IsPelletixArchive("ancien.ACX"));
        Assert.False(ArchiveFormatInfo.IsPelletixArchive("archive.zip"));
        Assert.Contains("extraction uniquement", ArchiveFormatInfo.GetDisplayName(ArchiveOutputFormat.Arj));
    }
}
