namespace ZalviLin.Core;

/// <summary>
/// Explicit values let stored settings keep meaning if members are reordered.
/// </summary>
public enum ArchiveOutputFormat
{
    PelletixHybrid = 0,
    Zip = 1,
    SevenZip = 2,
    Tar = 3,
    GZip = 4,
    TarGZip = 5,
    Tgz = 6,
    BZip2 = 7,
    TarBZip2 = 8,
    Tbz2 = 9,
    Lzip = 10,
    TarLzip = 11,
    Tlz = 12,
    Zstandard = 13,
    TarZstandard = 14,
    Tzst = 15,
    Jar = 16,
    Rar = 17,
    Xz = 18,
    TarXz = 19,
    Txz = 20,
    AcxLegacy = 21,
    Arj = 22,
    Ace = 23,
    UnixCompress = 24,
    Cab = 25,
    Lzh = 26,
    Lha = 27,
    Uue = 28,
    Iso = 29
}

public enum CompressionPreset
{
    TresRapide = 0,
    Rapide = 1,
    Equilibre = 2,
    Maximum = 3
}

/// <summary>
/// Values are the byte written with each chunk and the manifest; renumbering any member would
/// misread existing archives, so new methods need new numbers.
/// </summary>
internal enum StoredChunkMethod : byte
{
    Raw = 0,
    Brotli = 1,
    Deflate = 2,
    PelletixDeltaRleBrotli = 3,
    PelletixLzr = 4
}
