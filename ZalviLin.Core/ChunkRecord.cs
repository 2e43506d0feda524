/*
 * Describes one chunk kept in a temporary file: its id, path, original and stored byte lengths,
 * and storage method.
 */
namespace ZalviLin.Core
{
    internal sealed class ChunkRecord
    {
        public required string Id { get; init; }
        public required string TempPath { get; init; }
        public required int OriginalLength { get; init; }
        public required int StoredLength { get; init; }
        public required StoredChunkMethod Method { get; init; }
    }
}
