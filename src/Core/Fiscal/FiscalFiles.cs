/*
 * Builds per-establishment journal and config file paths in the app data directory, putting the
 * establishment id through AppPaths.SafeName before it becomes part of a file name.
 */
using EldeVex.Core.Security;

namespace EldeVex.Core.Fiscal;

/// <summary>Per-establishment locations of the two fiscal files.</summary>
public static class FiscalFiles
{
    public static string JournalPathFor(string establishmentId)
        => Path.Combine(AppPaths.DataDirectory, "fiscal-journal-" + AppPaths.SafeName(establishmentId) + ".jsonl");

    public static string ConfigPathFor(string establishmentId)
        => Path.Combine(AppPaths.DataDirectory, "fiscal-config-" + AppPaths.SafeName(establishmentId) + ".json");
}
