/*
 * Compresses and restores individual chunks using the standard Brotli and Deflate codecs plus two
 * hand-written transforms: delta coding with zero runs fed into Brotli, and a byte-oriented LZ77
 * variant. CompressPooled serves archive chunks and works on pooled buffers, taking ownership of
 * the caller's rented array. Compress serves plain spans such as the manifest and returns fresh
 * arrays. Decompress is the single entry point for reading; every decoder receives the exact
 * original length and throws InvalidDataException unless the data yields exactly that many bytes.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;

namespace ZalviLin.Core;

/// <summary>
/// Per-chunk codec for the Pelletix Hybrid format: tries several methods on each chunk and stores
/// whichever output is smallest, falling back to Raw. The method tag stored with a chunk is what
/// Decompress dispatches on, so the enum values and each method's byte layout must stay stable.
/// </summary>
internal static class PelletixHybridCodec
{
    /// <summary>
    /// A candidate must be at least this many bytes smaller than the chunk to be kept: a
    /// 1,000,000-byte chunk that compresses to 999,980 bytes is stored raw, since 999,980 + 32 is
    /// not below 1,000,000.
    /// </summary>
    private const int MinimumUsefulSaving = 32;

    /// <summary>
    /// sourceBuffer must be a rented pool array. It comes back inside the payload when the result
    /// is Raw; otherwise it is returned to the pool here and the payload holds a new rented array,
    /// so the caller must not return it again.
    /// </summary>
    public static PooledChunkPayload CompressPooled(
        byte[] sourceBuffer,
        int sourceLength,
        CompressionProfile profile,
        bool forceRaw)
    {
        ReadOnlySpan<byte> source = sourceBuffer.AsSpan(0, sourceLength);
        // forceRaw and the entropy test avoid running any encoder, and AdaptiveSkip decides
        // whether the entropy test runs at all.
        if (forceRaw || (profile.AdaptiveSkip && LooksIncompressible(source)))
        {
            return new PooledChunkPayload(sourceBuffer, sourceLength, StoredChunkMethod.Raw);
        }

        // The starting best is a copy of the source tagged Raw, so a candidate is kept only if it
        // is strictly shorter.
        var best = new Candidate(StoredChunkMethod.Raw, source.ToArray());

        TryKeepSmaller(ref best, StoredChunkMethod.Brotli,
            CompressBrotli(source, profile));

        // Below quality 5 only Brotli is tried; from 5 up, Deflate and both custom transforms
        // compete as well.
        if (profile.Quality >= 5)
        {
            TryKeepSmaller(ref best, StoredChunkMethod.Deflate, CompressDeflate(source));
            TryKeepSmaller(ref best, StoredChunkMethod.PelletixDeltaRleBrotli,
                CompressPelletixDeltaRleBrotli(source, profile));
            TryKeepSmaller(ref best, StoredChunkMethod.PelletixLzr, CompressPelletixLzr(source));
        }

        // Raw also wins when the best saving is smaller than MinimumUsefulSaving.
        if (best.Method == StoredChunkMethod.Raw || best.Data.Length + MinimumUsefulSaving >= sourceLength)
        {
            return new PooledChunkPayload(sourceBuffer, sourceLength, StoredChunkMethod.Raw);
        }

        // Rent may return a longer array; the payload's length marks the valid bytes.
        var rented = ArrayPool<byte>.Shared.Rent(best.Data.Length);
        best.Data.CopyTo(rented, 0);
        ArrayPool<byte>.Shared.Return(sourceBuffer);
        return new PooledChunkPayload(rented, best.Data.Length, best.Method);
    }

    /// <summary>
    /// Runs the same trial as CompressPooled, without the skip paths and with a 16-byte margin: a
    /// 1,000-byte input that compresses to 984 bytes stays raw, while one that compresses to 983
    /// bytes is kept.
    /// </summary>
    public static (byte[] Payload, StoredChunkMethod Method) Compress(
        ReadOnlySpan<byte> source,
        CompressionPreset preset)
    {
        // Only the profile's quality and window values affect this method.
        CompressionProfile profile = ArchiveService.GetCompressionProfile(preset);

        var best = new Candidate(StoredChunkMethod.Raw, source.ToArray());

        TryKeepSmaller(ref best, StoredChunkMethod.Brotli,
            CompressBrotli(source, profile));

        if (profile.Quality >= 5)
        {
            TryKeepSmaller(ref best, StoredChunkMethod.Deflate, CompressDeflate(source));
            TryKeepSmaller(ref best, StoredChunkMethod.PelletixDeltaRleBrotli,
                CompressPelletixDeltaRleBrotli(source, profile));
            TryKeepSmaller(ref best, StoredChunkMethod.PelletixLzr, CompressPelletixLzr(source));
        }

        if (best.Data.Length + 16 < source.Length)
        {
            return (best.Data, best.Method);
        }

        return (source.ToArray(), StoredChunkMethod.Raw);
    }

    public static byte[] Decompress(
        ReadOnlySpan<byte> source,
        int originalLength,
        StoredChunkMethod method)
    {
        // An unknown tag byte throws instead of being guessed.
        return method switch
        {
            StoredChunkMethod.Raw => DecompressRaw(source, originalLength),
            StoredChunkMethod.Brotli => DecompressBrotli(source, originalLength),
            StoredChunkMethod.Deflate => DecompressDeflate(source, originalLength),
            StoredChunkMethod.PelletixDeltaRleBrotli =>
                DecompressPelletixDeltaRleBrotli(source, originalLength),
            StoredChunkMethod.PelletixLzr => DecompressPelletixLzr(source, originalLength),
            _ => throw new InvalidDataException($"Méthode de compression inconnue : {(byte)method}."),
        };
    }

    /// <summary>
    /// Method and output of the smallest encoding found so far.
    /// </summary>
    private readonly record struct Candidate(StoredChunkMethod Method, byte[] Data);

    /// <summary>
    /// Only a strictly smaller candidate replaces the current one; ties keep the earlier candidate,
    /// so the trial order Raw, Brotli, Deflate, delta, LZR is also the tie-break order.
    /// </summary>
    private static void TryKeepSmaller(
        ref Candidate current,
        StoredChunkMethod method,
        byte[] candidate)
    {
        if (candidate.Length < current.Data.Length)
        {
            current = new Candidate(method, candidate);
        }
    }

    /// <summary>
    /// The buffer is sized by GetMaxCompressedLength. If encoding still fails, a copy of the input
    /// comes back, which can never beat Raw because it is not shorter.
    /// </summary>
    private static byte[] CompressBrotli(ReadOnlySpan<byte> source, CompressionProfile profile)
    {
        var destination = new byte[BrotliEncoder.GetMaxCompressedLength(source.Length)];
        if (!BrotliEncoder.TryCompress(source, destination, out int written, profile.Quality, profile.Window))
        {
            return source.ToArray();
        }

        return destination.AsSpan(0, written).ToArray();
    }

    /// <summary>
    /// The output array is exactly originalLength, so data that would decode longer fails
    /// TryDecompress and shorter data fails the written check.
    /// </summary>
    private static byte[] DecompressBrotli(ReadOnlySpan<byte> source, int originalLength)
    {
        var destination = new byte[originalLength];
        if (!BrotliDecoder.TryDecompress(source, destination, out int written) || written != originalLength)
        {
            throw new InvalidDataException("Bloc Brotli endommagé.");
        }

        return destination;
    }

    private static byte[] CompressDeflate(ReadOnlySpan<byte> source)
    {
        using var output = new MemoryStream();
        // The DeflateStream must be disposed before ToArray so its final block is flushed;
        // leaveOpen keeps the MemoryStream usable afterwards.
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            deflate.Write(source);
        }

        return output.ToArray();
    }

    private static byte[] DecompressDeflate(ReadOnlySpan<byte> source, int originalLength)
    {
        using var input = new MemoryStream(source.ToArray(), writable: false);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress, leaveOpen: false);
        var destination = new byte[originalLength];
        int total = 0;
        while (total < destination.Length)
        {
            int read = deflate.Read(destination, total, destination.Length - total);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        // A short result and leftover decoded bytes past originalLength both count as corruption.
        if (total != originalLength || deflate.ReadByte() != -1)
        {
            throw new InvalidDataException("Bloc Deflate endommagé.");
        }

        return destination;
    }

    /// <summary>
    /// Layout: a 4-byte little-endian length of the transformed stream, then the Brotli output of
    /// that stream; the decoder needs the length to size Brotli's output.
    /// </summary>
    private static byte[] CompressPelletixDeltaRleBrotli(
        ReadOnlySpan<byte> source,
        CompressionProfile profile)
    {
        byte[] transformed = DeltaZeroRleEncode(source);
        byte[] brotli = CompressBrotli(transformed, profile);
        var result = new byte[4 + brotli.Length];
        BinaryPrimitives.WriteInt32LittleEndian(result, transformed.Length);
        brotli.CopyTo(result, 4);
        return result;
    }

    private static byte[] DecompressPelletixDeltaRleBrotli(
        ReadOnlySpan<byte> source,
        int originalLength)
    {
        if (source.Length < 4)
        {
            throw new InvalidDataException("Bloc Pelletix hybride incomplet.");
        }

        int transformedLength = BinaryPrimitives.ReadInt32LittleEndian(source[..4]);
        // The stored length is bounded before Brotli allocates a buffer of that size; anything
        // above twice the original plus 1024 is rejected.
        if (transformedLength < 0 || transformedLength > Math.Max(1024, originalLength * 2 + 1024))
        {
            throw new InvalidDataException("Longueur Pelletix hybride invalide.");
        }

        byte[] transformed = DecompressBrotli(source[4..], transformedLength);
        return DeltaZeroRleDecode(transformed, originalLength);
    }

    /// <summary>
    /// Replaces each byte after the first by its difference from the previous byte, modulo 256,
    /// then codes the deltas with control bytes. A set high bit means a run of (low 7 bits + 1)
    /// zeros; a clear high bit means that many literal bytes follow; both lengths range from 1 to
    /// 128. Runs shorter than 4 stay inside literals. Example: 5,5,5,5,5,5,9 gives deltas
    /// 5,0,0,0,0,0,4 and the output 00 05 84 00 04.
    /// </summary>
    private static byte[] DeltaZeroRleEncode(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
        {
            return [];
        }

        var deltas = new byte[source.Length];
        deltas[0] = source[0];
        for (int index = 1; index < source.Length; index++)
        {
            deltas[index] = unchecked((byte)(source[index] - source[index - 1]));
        }

        using var output = new MemoryStream(source.Length);
        int position = 0;
        while (position < deltas.Length)
        {
            int zeroRun = CountZeroRun(deltas, position);
            if (zeroRun >= 4)
            {
                int encodedRun = Math.Min(zeroRun, 128);
                output.WriteByte(unchecked((byte)(0x80 | (encodedRun - 1))));
                position += encodedRun;
                continue;
            }

            int literalStart = position;
            int literalLength = 0;
            while (position < deltas.Length && literalLength < 128)
            {
                zeroRun = CountZeroRun(deltas, position);
                // A literal stops where a zero run of 4 or more begins; the literalLength > 0 test
                // guarantees each literal advances at least one byte.
                if (zeroRun >= 4 && literalLength > 0)
                {
                    break;
                }

                position++;
                literalLength++;
            }

            output.WriteByte(unchecked((byte)(literalLength - 1)));
            output.Write(deltas, literalStart, literalLength);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Rejects any control byte that would overrun either buffer and requires both buffers to be
    /// consumed exactly, then rebuilds the bytes as a running sum of deltas modulo 256.
    /// </summary>
    private static byte[] DeltaZeroRleDecode(ReadOnlySpan<byte> encoded, int originalLength)
    {
        var deltas = new byte[originalLength];
        int input = 0;
        int output = 0;
        while (input < encoded.Length && output < deltas.Length)
        {
            byte control = encoded[input++];
            int length = (control & 0x7f) + 1;
            if ((control & 0x80) != 0)
            {
                if (output + length > deltas.Length)
                {
                    throw new InvalidDataException("Suite Pelletix RLE trop longue.");
                }

                Array.Clear(deltas, output, length);
                output += length;
            }
            else
            {
                if (input + length > encoded.Length || output + length > deltas.Length)
                {
                    throw new InvalidDataException("Bloc littéral Pelletix RLE invalide.");
                }

                encoded.Slice(input, length).CopyTo(deltas.AsSpan(output, length));
                input += length;
                output += length;
            }
        }

        if (output != originalLength || input != encoded.Length)
        {
            throw new InvalidDataException("Bloc Pelletix RLE tronqué.");
        }

        var source = new byte[originalLength];
        if (originalLength == 0)
        {
            return source;
        }

        source[0] = deltas[0];
        for (int index = 1; index < source.Length; index++)
        {
            source[index] = unchecked((byte)(source[index - 1] + deltas[index]));
        }

        return source;
    }

    /// <summary>
    /// Capped at 128, the longest run one control byte can express.
    /// </summary>
    private static int CountZeroRun(byte[] data, int start)
    {
        int count = 0;
        while (start + count < data.Length && data[start + count] == 0 && count < 128)
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Token format: a byte with the high bit clear is followed by (byte + 1) literal bytes; a byte
    /// with it set is a match of (low 7 bits + 3) bytes, followed by a 2-byte little-endian
    /// distance. The encoder emits only matches of 4 to 130 bytes at distances from 1 to 65,535.
    /// Example: a 10-byte match 300 bytes back is written as 0x87, 0x2C, 0x01.
    /// </summary>
    private static byte[] CompressPelletixLzr(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
        {
            return [];
        }

        const int tableSize = 1 << 16;
        // Maps each 16-bit hash of three bytes to the latest position that had it, with -1 meaning
        // none yet. Only one candidate is kept per hash, and the byte comparison below weeds out
        // collisions.
        var table = new int[tableSize];
        Array.Fill(table, -1);
        using var output = new MemoryStream(source.Length);

        int position = 0;
        int literalStart = 0;
        while (position < source.Length)
        {
            int matchLength = 0;
            int distance = 0;
            if (position + 3 <= source.Length)
            {
                int hash = ComputeLzrHash(source, position);
                int candidate = table[hash];
                table[hash] = position;
                int candidateDistance = position - candidate;
                if (candidate >= 0 &&
                    candidateDistance > 0 &&
                    candidateDistance <= ushort.MaxValue)
                {
                    // Capped at 130 so the length fits the token's 7 bits after subtracting 3. The
                    // match may overlap the current position; the decoder copies byte by byte,
                    // which reproduces such overlapping repeats.
                    int maximum = Math.Min(3 + 127, source.Length - position);
                    int length = 0;
                    while (length < maximum &&
                           source[candidate + length] == source[position + length])
                    {
                        length++;
                    }

                    if (length >= 4)
                    {
                        matchLength = length;
                        distance = candidateDistance;
                    }
                }
            }

            if (matchLength >= 4)
            {
                FlushLzrLiterals(output, source, literalStart, position - literalStart);
                output.WriteByte(unchecked((byte)(0x80 | (matchLength - 3))));
                output.WriteByte(unchecked((byte)distance));
                output.WriteByte(unchecked((byte)(distance >> 8)));

                // Positions inside the match are hashed too, so later data can refer back to them.
                for (int inserted = 1;
                     inserted < matchLength && position + inserted + 3 <= source.Length;
                     inserted++)
                {
                    int insertPosition = position + inserted;
                    table[ComputeLzrHash(source, insertPosition)] = insertPosition;
                }

                position += matchLength;
                literalStart = position;
            }
            else
            {
                position++;
                // Literals accumulate and are flushed in 128-byte pieces, before a match, or at
                // the end.
                if (position - literalStart == 128)
                {
                    FlushLzrLiterals(output, source, literalStart, 128);
                    literalStart = position;
                }
            }
        }

        FlushLzrLiterals(output, source, literalStart, position - literalStart);
        return output.ToArray();
    }

    private static byte[] DecompressPelletixLzr(ReadOnlySpan<byte> source, int originalLength)
    {
        var destination = new byte[originalLength];
        int input = 0;
        int output = 0;
        while (input < source.Length && output < destination.Length)
        {
            byte token = source[input++];
            if ((token & 0x80) == 0)
            {
                int literalLength = token + 1;
                if (input + literalLength > source.Length || output + literalLength > destination.Length)
                {
                    throw new InvalidDataException("Suite littérale Pelletix LZR invalide.");
                }

                source.Slice(input, literalLength).CopyTo(destination.AsSpan(output, literalLength));
                input += literalLength;
                output += literalLength;
                continue;
            }

            int matchLength = (token & 0x7f) + 3;
            if (input + 2 > source.Length)
            {
                throw new InvalidDataException("Référence Pelletix LZR tronquée.");
            }

            // The distance must point into bytes already produced and the match must fit. Copying
            // one byte at a time lets a distance shorter than the length repeat a pattern; for
            // example, distance 1 repeats the last byte.
            int distance = source[input] | (source[input + 1] << 8);
            input += 2;
            if (distance <= 0 || distance > output || output + matchLength > destination.Length)
            {
                throw new InvalidDataException("Référence Pelletix LZR invalide.");
            }

            int reference = output - distance;
            for (int index = 0; index < matchLength; index++)
            {
                destination[output++] = destination[reference + index];
            }
        }

        if (input != source.Length || output != originalLength)
        {
            throw new InvalidDataException("Bloc Pelletix LZR incomplet.");
        }

        return destination;
    }

    /// <summary>
    /// Splits a literal run into pieces of at most 128 bytes, each behind its own length byte; a
    /// zero length writes nothing.
    /// </summary>
    private static void FlushLzrLiterals(
        Stream output,
        ReadOnlySpan<byte> source,
        int start,
        int length)
    {
        while (length > 0)
        {
            int chunk = Math.Min(length, 128);
            output.WriteByte(unchecked((byte)(chunk - 1)));
            output.Write(source.Slice(start, chunk));
            start += chunk;
            length -= chunk;
        }
    }

    /// <summary>
    /// Packs three bytes into 24 bits, multiplies modulo 2^32 and keeps the top 16 bits, giving an
    /// index from 0 to 65,535 that fits the table.
    /// </summary>
    private static int ComputeLzrHash(ReadOnlySpan<byte> source, int position)
    {
        uint value =
            ((uint)source[position] << 16) |
            ((uint)source[position + 1] << 8) |
            source[position + 2];
        unchecked
        {
            return (int)((value * 2654435761U) >> 16);
        }
    }

    /// <summary>
    /// The stored bytes must match the declared length exactly.
    /// </summary>
    private static byte[] DecompressRaw(ReadOnlySpan<byte> source, int originalLength)
    {
        if (source.Length != originalLength)
        {
            throw new InvalidDataException("Longueur de bloc brut invalide.");
        }

        return source.ToArray();
    }

    /// <summary>
    /// Estimates the Shannon entropy in bits per byte over at most the first 64 KiB; an input under
    /// 4096 bytes is never judged incompressible. A result of 7.94 or more, close to the 8-bit
    /// maximum of uniformly random bytes, marks the chunk for raw storage.
    /// </summary>
    private static bool LooksIncompressible(ReadOnlySpan<byte> source)
    {
        int sample = Math.Min(source.Length, 65536);
        if (sample < 4096)
        {
            return false;
        }

        Span<int> histogram = stackalloc int[256];
        foreach (byte value in source[..sample])
        {
            histogram[value]++;
        }

        double entropy = 0;
        foreach (int count in histogram)
        {
            if (count == 0)
            {
                continue;
            }

            double probability = (double)count / sample;
            entropy -= probability * Math.Log2(probability);
        }

        return entropy >= 7.94;
    }
}
