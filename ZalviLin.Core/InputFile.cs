/*
 * Describes one source file by full path, archive-relative path, byte length and last UTC write
 * time.
 */
namespace ZalviLin.Core
{
    internal sealed class InputFile
    {
        public required string FullPath { get; init; }
        public required string RelativePath { get; init; }
        public required long Length { get; init; }
        public required DateTime LastWriteUtc { get; init; }
    }
}
