/*
 * Describes an archive: format version, chunk size, total original bytes, and per-file entries
 * holding relative path, length, UTC write time and chunk ids.
 */
namespace ZalviLin.Core
{
    internal sealed class ArchiveManifest
    {
        /// <summary>
        /// Starts at 4 unless assigned.
        /// </summary>
        public int FormatVersion { get; set; } = 4;
        public int ChunkSize { get; set; }
        public long OriginalBytes { get; set; }
        public List<ArchiveFileEntry> Files { get; set; } = [];
    }

    internal sealed class ArchiveFileEntry
    {
        public string RelativePath { get; set; } = string.Empty;
        public long Length { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public List<string> ChunkIds { get; set; } = [];
    }
}
