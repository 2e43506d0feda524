/*
 * Derives 32-byte keys from a password with PBKDF2-SHA256, and writes or reads length-prefixed
 * byte blobs on binary streams, sealing them with AES-GCM when a key is given. The plain layout is
 * length then bytes; the sealed layout is nonce, tag, length, ciphertext. A blob must be read with
 * a key exactly when it was written with one, since the two layouts differ.
 */
using System.Security.Cryptography;

namespace ZalviLin.Core;

internal static class CryptoHelper
{
    public const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Pbkdf2Iterations = 250_000;

    public static byte[] CreateSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    public static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        // The 32-byte output is sized as an AES-256 key for the blob methods.
        return Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
    }

    public static void WriteProtectedBlob(BinaryWriter writer, ReadOnlySpan<byte> data, byte[]? key)
    {
        if (key is null)
        {
            writer.Write(data.Length);
            writer.Write(data);
            return;
        }

        // A fresh random nonce per blob lets one key seal many blobs.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] ciphertext = new byte[data.Length];
        byte[] tag = new byte[TagSize];
        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, data, ciphertext, tag);
        writer.Write(nonce);
        writer.Write(tag);
        writer.Write(ciphertext.Length);
        writer.Write(ciphertext);
    }

    public static byte[] ReadProtectedBlob(BinaryReader reader, byte[]? key)
    {
        if (key is null)
        {
            int length = ReadSafeLength(reader);
            return reader.ReadBytesExactly(length);
        }

        byte[] nonce = reader.ReadBytesExactly(NonceSize);
        byte[] tag = reader.ReadBytesExactly(TagSize);
        int cipherLength = ReadSafeLength(reader);
        byte[] ciphertext = reader.ReadBytesExactly(cipherLength);
        byte[] plaintext = new byte[cipherLength];
        using var aesGcm = new AesGcm(key, TagSize);
        // Throws if the tag does not match, for example with a wrong key or altered bytes.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    private static int ReadSafeLength(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        // The upper bound is 128 * 1024 * 1024 = 134,217,728 bytes.
        if (length < 0 || length > 128 * 1024 * 1024)
        {
            throw new InvalidDataException("Taille de bloc invalide dans l’archive.");
        }

        return length;
    }

    private static byte[] ReadBytesExactly(this BinaryReader reader, int count)
    {
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short result is
        // checked here.
        byte[] data = reader.ReadBytes(count);
        if (data.Length != count)
        {
            throw new EndOfStreamException("Archive incomplète ou endommagée.");
        }

        return data;
    }
}
