/*
 * Command-line archiver with two commands, create and extract, matched by list patterns. Both
 * commands put an ArchiveResult in the same variable, and its counts are printed at the end. Wrong
 * arguments print Usage and return 1. Any exception, including an unknown format or preset name,
 * prints its message and returns 1.
 */
using ZalviLin.Core;

// Routes as ZalviLinControl does: Pelletix Hybrid archives to ArchiveService, the rest to
// StandardArchiveService.
const string Usage = """
    Utilisation :
      create <archive> <format> <préréglage> <mot de passe ou -> <entrée>...
      extract <archive> <dossier> [mot de passe]
    """;

try
{
    ArchiveResult result;
    // Create needs a password slot and at least one input. "-" in the password slot means no
    // password.
    if (args is ["create", var archive, var formatName, var presetName, var password, .. var inputs] && inputs.Length > 0)
    {
        // Names are matched without regard to case; an unknown name throws, and the catch below
        // reports it.
        var format = Enum.Parse<ArchiveOutputFormat>(formatName, ignoreCase: true);
        var preset = Enum.Parse<CompressionPreset>(presetName, ignoreCase: true);
        // Only ArchiveService takes a password. The standard path has no password argument, so the
        // password is dropped there.
        result = format == ArchiveOutputFormat.PelletixHybrid
            ? await new ArchiveService().CreateAsync(inputs, archive, preset, password == "-" ? null : password, null, CancellationToken.None)
            : await new StandardArchiveService().CreateAsync(inputs, archive, format, preset, null, CancellationToken.None);
        Console.WriteLine($"Archive créée : {archive}");
    }
    else if (args is ["extract", var source, var folder, .. var rest] && rest.Length <= 1)
    {
        // Null when no password was given.
        var sourcePassword = rest.FirstOrDefault();
        result = ArchiveFormatInfo.IsPelletixArchive(source)
            ? await new ArchiveService().ExtractAsync(source, folder, sourcePassword, null, CancellationToken.None)
            : await new StandardArchiveService().ExtractAsync(source, folder, sourcePassword, null, CancellationToken.None);
        Console.WriteLine($"Archive extraite vers : {folder}");
    }
    else
    {
        Console.Error.WriteLine(Usage);
        return 1;
    }

    Console.WriteLine($"Fichiers              : {result.FileCount}");
    Console.WriteLine($"Taille d’origine      : {result.OriginalBytes} octets");
    Console.WriteLine($"Taille de l’archive   : {result.ArchiveBytes} octets");
    // For standard formats CreateResult sets the chunk figures to 0, so these three lines print 0.
    Console.WriteLine($"Blocs référencés      : {result.ReferencedChunkCount}");
    Console.WriteLine($"Blocs uniques stockés : {result.UniqueChunkCount}");
    Console.WriteLine($"Taille des blocs      : {result.ChunkSize} octets");
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine("ERREUR : " + error.Message);
    return 1;
}
