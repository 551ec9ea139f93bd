using EldeVex.Core.Security;

namespace EldeVex.Core.Fiscal;

/// <summary>Per-establishment locations of the two fiscal files.</summary>
public static class FiscalFiles
{
    public static string JournalPathFor(string establishmentId)
        => Path.Combine(AppPaths.DataDirectory, "fiscal-journal-" + Sanitize(establishmentId) + ".jsonl");

    public static string ConfigPathFor(string establishmentId)
        => Path.Combine(AppPaths.DataDirectory, "fiscal-config-" + Sanitize(establishmentId) + ".json");

    /// <summary>
    /// Path separators are invalid file-name characters, so each id yields one file directly in
    /// DataDirectory; the character set differs per platform.
    /// </summary>
    private static string Sanitize(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(id.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }
}
