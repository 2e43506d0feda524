/*
 * Maps each ArchiveOutputFormat value to what the interface and file handling need: a French
 * display label, a file extension, file dialog filter strings, and yes/no answers about creation,
 * passwords and single-file output. GetExtension is the one extension table, and both
 * GetSaveFilter and EnsureExtension read from it, so changing an extension there changes saved
 * names and filters together. CanCreate is the one list of creatable formats. IsExtractionOnly is
 * its negation, so any value missing from that list, including an unnamed enum value, counts as
 * extraction-only. ArchiveProgress is a small immutable snapshot that long operations report.
 */
namespace ZalviLin.Core;

public static class ArchiveFormatInfo
{
    /// <summary>
    /// The labels describe creation support in words only; the boolean answers come from CanCreate,
    /// not from these strings, and an unnamed value falls to the last arm.
    /// </summary>
    public static string GetDisplayName(ArchiveOutputFormat format) => format switch
    {
        ArchiveOutputFormat.PelletixHybrid => "Pelletix Hybrid (.alzcx) — création et extraction, format maison",
        ArchiveOutputFormat.Zip => "ZIP (.zip) — création et extraction, moteur intégré",
        ArchiveOutputFormat.SevenZip => "7-Zip (.7z) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Tar => "TAR (.tar) — création et extraction, moteur intégré",
        ArchiveOutputFormat.GZip => "GZip (.gz) — création et extraction, un fichier, moteur intégré",
        ArchiveOutputFormat.TarGZip => "TAR.GZ (.tar.gz) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Tgz => "TGZ (.tgz) — création et extraction, moteur intégré",
        ArchiveOutputFormat.BZip2 => "BZip2 (.bz2) — création et extraction, un fichier, moteur intégré",
        ArchiveOutputFormat.TarBZip2 => "TAR.BZ2 (.tar.bz2) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Tbz2 => "TBZ2 (.tbz2) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Lzip => "LZip (.lz) — création et extraction, un fichier, moteur intégré",
        ArchiveOutputFormat.TarLzip => "TAR.LZ (.tar.lz) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Tlz => "TLZ (.tlz) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Zstandard => "Zstandard (.zst) — création et extraction, un fichier, moteur intégré",
        ArchiveOutputFormat.TarZstandard => "TAR.ZST (.tar.zst) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Tzst => "TZST (.tzst) — création et extraction, moteur intégré",
        ArchiveOutputFormat.Jar => "JAR (.jar) — création et extraction, conteneur ZIP intégré",
        ArchiveOutputFormat.Rar => "RAR (.rar) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.Xz => "XZ (.xz) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.TarXz => "TAR.XZ (.tar.xz) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.Txz => "TXZ (.txz) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.AcxLegacy => "Pelletix ACX (.acx) — ancien format, extraction uniquement",
        ArchiveOutputFormat.Arj => "ARJ (.arj) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.Ace => "ACE (.ace) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.UnixCompress => "Unix Compress (.Z) — extraction uniquement, moteur intégré",
        ArchiveOutputFormat.Cab => "CAB (.cab) — extraction selon compatibilité Windows",
        ArchiveOutputFormat.Lzh => "LZH (.lzh) — non créé par la version autonome",
        ArchiveOutputFormat.Lha => "LHA (.lha) — non créé par la version autonome",
        ArchiveOutputFormat.Uue => "UUE (.uue) — décodage non intégré dans cette version",
        ArchiveOutputFormat.Iso => "ISO (.iso) — image disque, pas une archive compressée",
        _ => "Format inconnu",
    };

    /// <summary>
    /// Seventeen formats are creatable: the native hybrid format, ZIP, JAR, 7z, plain TAR, the four
    /// single-stream compressors, and each of those compressors wrapped around TAR under both its
    /// long and its short extension.
    /// </summary>
    public static bool CanCreate(ArchiveOutputFormat format) =>
        format is ArchiveOutputFormat.PelletixHybrid or ArchiveOutputFormat.Zip or ArchiveOutputFormat.Tar or
            ArchiveOutputFormat.GZip or ArchiveOutputFormat.TarGZip or ArchiveOutputFormat.Tgz or ArchiveOutputFormat.BZip2 or
            ArchiveOutputFormat.TarBZip2 or ArchiveOutputFormat.Tbz2 or ArchiveOutputFormat.Lzip or ArchiveOutputFormat.TarLzip or
            ArchiveOutputFormat.Tlz or ArchiveOutputFormat.Zstandard or ArchiveOutputFormat.TarZstandard or ArchiveOutputFormat.Tzst or
            ArchiveOutputFormat.SevenZip or ArchiveOutputFormat.Jar;

    /// <summary>
    /// Any format not listed in CanCreate, such as Cab, Iso or an unnamed enum value, is reported
    /// as extraction-only.
    /// </summary>
    public static bool IsExtractionOnly(ArchiveOutputFormat format) => !CanCreate(format);

    /// <summary>
    /// True only for the four creatable compressors that have no TAR layer; their .tar and
    /// short-extension variants return false.
    /// </summary>
    public static bool IsSingleFileCreationFormat(ArchiveOutputFormat format) => format is
        ArchiveOutputFormat.GZip or ArchiveOutputFormat.BZip2 or ArchiveOutputFormat.Lzip or ArchiveOutputFormat.Zstandard;

    /// <summary>
    /// The result depends on the format alone: the native hybrid format gets its own engine label,
    /// and every other value, creatable or not, gets the shared library label.
    /// </summary>
    public static string GetRequiredEngine(ArchiveOutputFormat format, bool passwordEnabled = false) =>
        format == ArchiveOutputFormat.PelletixHybrid ? "Pelletix Hybrid intégré" : "SharpCompress intégré";

    /// <summary>
    /// Unknown values map to .bin. UnixCompress is the only uppercase extension, and the lookups in
    /// EnsureExtension and IsPelletixArchive ignore case.
    /// </summary>
    public static string GetExtension(ArchiveOutputFormat format) => format switch
    {
        ArchiveOutputFormat.PelletixHybrid => ".alzcx",
        ArchiveOutputFormat.Zip => ".zip",
        ArchiveOutputFormat.SevenZip => ".7z",
        ArchiveOutputFormat.Tar => ".tar",
        ArchiveOutputFormat.GZip => ".gz",
        ArchiveOutputFormat.TarGZip => ".tar.gz",
        ArchiveOutputFormat.Tgz => ".tgz",
        ArchiveOutputFormat.BZip2 => ".bz2",
        ArchiveOutputFormat.TarBZip2 => ".tar.bz2",
        ArchiveOutputFormat.Tbz2 => ".tbz2",
        ArchiveOutputFormat.Lzip => ".lz",
        ArchiveOutputFormat.TarLzip => ".tar.lz",
        ArchiveOutputFormat.Tlz => ".tlz",
        ArchiveOutputFormat.Zstandard => ".zst",
        ArchiveOutputFormat.TarZstandard => ".tar.zst",
        ArchiveOutputFormat.Tzst => ".tzst",
        ArchiveOutputFormat.Jar => ".jar",
        ArchiveOutputFormat.Rar => ".rar",
        ArchiveOutputFormat.Xz => ".xz",
        ArchiveOutputFormat.TarXz => ".tar.xz",
        ArchiveOutputFormat.Txz => ".txz",
        ArchiveOutputFormat.AcxLegacy => ".acx",
        ArchiveOutputFormat.Arj => ".arj",
        ArchiveOutputFormat.Ace => ".ace",
        ArchiveOutputFormat.UnixCompress => ".Z",
        ArchiveOutputFormat.Cab => ".cab",
        ArchiveOutputFormat.Lzh => ".lzh",
        ArchiveOutputFormat.Lha => ".lha",
        ArchiveOutputFormat.Uue => ".uue",
        ArchiveOutputFormat.Iso => ".iso",
        _ => ".bin",
    };

    /// <summary>
    /// Builds one description|pattern pair for a Windows file dialog; for Zip it returns "Archive
    /// ZIP (*.zip)|*.zip". Every creatable format has a named arm, so only non-creatable ones get
    /// the generic "Archive" label, still with their own extension.
    /// </summary>
    public static string GetSaveFilter(ArchiveOutputFormat format)
    {
        string extension = GetExtension(format);
        string name = format switch
        {
            ArchiveOutputFormat.PelletixHybrid => "Archive Pelletix Hybrid",
            ArchiveOutputFormat.Zip => "Archive ZIP",
            ArchiveOutputFormat.SevenZip => "Archive 7-Zip",
            ArchiveOutputFormat.Tar => "Archive TAR",
            ArchiveOutputFormat.GZip => "Fichier GZip",
            ArchiveOutputFormat.TarGZip => "Archive TAR.GZ",
            ArchiveOutputFormat.Tgz => "Archive TGZ",
            ArchiveOutputFormat.BZip2 => "Fichier BZip2",
            ArchiveOutputFormat.TarBZip2 => "Archive TAR.BZ2",
            ArchiveOutputFormat.Tbz2 => "Archive TBZ2",
            ArchiveOutputFormat.Lzip => "Fichier LZip",
            ArchiveOutputFormat.TarLzip => "Archive TAR.LZ",
            ArchiveOutputFormat.Tlz => "Archive TLZ",
            ArchiveOutputFormat.Zstandard => "Fichier Zstandard",
            ArchiveOutputFormat.TarZstandard => "Archive TAR.ZST",
            ArchiveOutputFormat.Tzst => "Archive TZST",
            ArchiveOutputFormat.Jar => "Archive Java JAR",
            _ => "Archive",
        };

        return $"{name} (*{extension})|*{extension}";
    }

    /// <summary>
    /// Only the native hybrid format takes a password; the archive service derives a key from it
    /// and passes that key to the protected-blob writer.
    /// </summary>
    public static bool SupportsPassword(ArchiveOutputFormat format) =>
        format == ArchiveOutputFormat.PelletixHybrid;

    /// <summary>
    /// Gives the same answer as SupportsPassword: true only for the native hybrid format.
    /// </summary>
    public static bool UsesZalviLinionPreset(ArchiveOutputFormat format) =>
        format == ArchiveOutputFormat.PelletixHybrid;

    /// <summary>
    /// Replaces any recognised archive suffix with the format's extension, or appends the extension
    /// when no suffix matches. Candidates are tried longest first, so a compound suffix wins over
    /// its tail: "backup.tar.gz" with Zip matches ".tar.gz" before ".gz" and becomes "backup.zip",
    /// while "notes.txt" becomes "notes.txt.zip".
    /// </summary>
    public static string EnsureExtension(string path, ArchiveOutputFormat format)
    {
        string extension = GetExtension(format);
        foreach (string knownExtension in new[]
        {
            ".tar.bz2", ".tar.gz", ".tar.xz", ".tar.zst", ".tar.lz",
            ".alzcx", ".acx", ".rar", ".zip", ".cab", ".arj", ".ace",
            ".lzh", ".lha", ".tbz2", ".tgz", ".txz", ".tzst", ".tlz",
            ".tar", ".gz", ".xz", ".bz2", ".uue", ".jar", ".7z",
            ".zst", ".iso", ".lz", ".z",
        }.OrderByDescending(value => value.Length))
        {
            // The match ignores case, so the lowercase ".z" entry also strips the uppercase ".Z"
            // that GetExtension returns for UnixCompress.
            if (path.EndsWith(knownExtension, StringComparison.OrdinalIgnoreCase))
            {
                // The range drops exactly the length of the matched suffix and keeps the casing of
                // the rest of the path.
                return path[..^knownExtension.Length] + extension;
            }
        }

        return path + extension;
    }

    /// <summary>
    /// Judged by extension alone, without opening the file; both the current .alzcx suffix and the
    /// older .acx suffix count.
    /// </summary>
    public static bool IsPelletixArchive(string path)
    {
        return path.EndsWith(".alzcx", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".acx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first pair lists every extension the application opens, the later pairs narrow the list
    /// to families, and the last pair allows any file.
    /// </summary>
    public static string GetOpenFilter() =>
        "Archives prises en charge|*.alzcx;*.acx;*.rar;*.zip;*.7z;*.arj;*.ace;*.tar;*.gz;*.tgz;*.tar.gz;" +
        "*.xz;*.tar.xz;*.txz;*.bz2;*.tbz2;*.tar.bz2;*.lz;*.tar.lz;*.tlz;*.zst;*.tar.zst;*.tzst;*.jar;*.Z;" +
        "*.cab;*.lzh;*.lha;*.uue;*.iso|Pelletix Hybrid (*.alzcx;*.acx)|*.alzcx;*.acx|RAR, ZIP et 7Z (*.rar;*.zip;*.7z)|*.rar;*.zip;*.7z|" +
        "TAR et dérivés (*.tar;*.tar.gz;*.tgz;*.tar.bz2;*.tbz2;*.tar.lz;*.tlz;*.tar.zst;*.tzst;*.tar.xz;*.txz)|" +
        "*.tar;*.tar.gz;*.tgz;*.tar.bz2;*.tbz2;*.tar.lz;*.tlz;*.tar.zst;*.tzst;*.tar.xz;*.txz|" +
        "GZ, BZ2, LZ, ZST et XZ (*.gz;*.bz2;*.lz;*.zst;*.xz)|*.gz;*.bz2;*.lz;*.zst;*.xz|Archives historiques (*.arj;*.ace;*.Z)|*.arj;*.ace;*.Z|Tous les fichiers (*.*)|*.*";
}

/// <summary>
/// Stage is required at construction; CurrentItem stays null when no single item applies, as in the
/// final report.
/// </summary>
public sealed class ArchiveProgress
{
    public required string Stage { get; init; }
    public string? CurrentItem { get; init; }
    public long ProcessedBytes { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>
    /// Derived from the byte counters: 50 of 200 bytes gives 25, a processed count above the total
    /// is clamped to 100, and a zero total gives 0 instead of dividing by zero.
    /// </summary>
    public int Percent => TotalBytes > 0
        ? (int)Math.Clamp(ProcessedBytes * 100 / TotalBytes, 0, 100)
        : 0;
}
