using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidiRevoicer.Tests;

/// <summary>Points the application-data folder at a fresh temporary folder before any test runs.</summary>
internal static class TempAppData
{
    /// <summary>
    /// This runs once when the test assembly loads, before any test, so the variable is set before
    /// the first settings access.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("midirevoicer-tests-").FullName);
}
