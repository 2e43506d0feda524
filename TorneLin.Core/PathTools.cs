namespace TorneLin.Core;

public static class PathTools
{
    /// <summary>
    /// Binary steps of 1024 with French unit suffixes, capped at To, as ZalviLinControl prints
    /// sizes.
    /// </summary>
    public static string FormatBytes(long value)
    {
        string[] suffixes = ["o", "Ko", "Mo", "Go", "To"];
        double number = value;
        var suffix = 0;
        while (number >= 1024 && suffix < suffixes.Length - 1)
        {
            number /= 1024;
            suffix++;
        }

        return $"{number:N2} {suffixes[suffix]}";
    }
}
