using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MineLia.Tests;

/// <summary>
/// Gives the test run its own app-data folder (settings, secure-storage file, queues), so no run
/// reads what an earlier one left.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "minelia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }
}
