/*
 * Pairs a buffer with its valid length and storage method; the buffer may be longer than Length,
 * and Dispose returns it to the shared ArrayPool.
 */
namespace ZalviLin.Core
{
    internal sealed class PooledChunkPayload : IDisposable
    {
        private byte[]? _buffer;

        public PooledChunkPayload(byte[] buffer, int length, StoredChunkMethod method)
        {
            _buffer = buffer;
            Length = length;
            Method = method;
        }

        public byte[] Buffer => _buffer ?? throw new ObjectDisposedException(nameof(PooledChunkPayload));
        public int Length { get; }
        public StoredChunkMethod Method { get; }

        public void Dispose()
        {
            // The atomic swap to null makes repeated or concurrent Dispose calls return the buffer
            // at most once, and makes later Buffer reads throw.
            var buffer = Interlocked.Exchange(ref _buffer, null);
            if (buffer is not null)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
}
