using System.Text.Json.Serialization;

namespace ZalviLin.Core
{
    /// <summary>
    /// Contains the information reported after either an archive or restore operation.
    /// </summary>
    public sealed class ArchiveResult
    {
        /// <summary>
        /// The logical number of bytes represented by the source files.
        /// </summary>
        public required long OriginalBytes { get; init; }

        /// <summary>
        /// The total number of bytes written to the archive, including the manifest and chunk payloads.
        /// </summary>
        public required long ArchiveBytes { get; init; }

        /// <summary>
        /// The number of files recorded in the manifest.
        /// </summary>
        public required int FileCount { get; init; }

        /// <summary>
        /// The number of unique chunk payloads stored in the archive.
        /// </summary>
        public required int UniqueChunkCount { get; init; }

        /// <summary>
        /// The number of chunk references in the manifest, including duplicates.
        /// </summary>
        public required int ReferencedChunkCount { get; init; }

        /// <summary>
        /// The configured chunk size in bytes.
        /// </summary>
        public required int ChunkSize { get; init; }

        /// <summary>
        /// The number of worker threads allocated for compression or decompression.
        /// </summary>
        public required int WorkerCount { get; init; }

        /// <summary>
        /// The compressed-to-original size ratio.
        /// </summary>
        [JsonIgnore]
        public double Ratio => OriginalBytes == 0 ? 0d : (double)ArchiveBytes / OriginalBytes;

        /// <summary>
        /// The percentage of data removed from the original payload.
        /// </summary>
        [JsonIgnore]
        public double SavedPercent => OriginalBytes == 0 ? 0d : (1d - Ratio) * 100d;
    }
}
