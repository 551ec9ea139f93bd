using System.Runtime.CompilerServices;

namespace EldeVex.Tests;

/// <summary>
/// The program's own data folder (AppPaths.DataDirectory, under XDG_DATA_HOME on Linux) is a temp
/// folder of this test run, set before anything reads it: the App's settings, keys, cache and log
/// land there, not in the user's.
/// </summary>
internal static class TestDataFolder
{
#pragma warning disable CA2255 // set once, before any test reads the program's static paths
    [ModuleInitializer]
    internal static void Set() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("eldevex-data-").FullName);
#pragma warning restore CA2255
}
