/*
 * Runs before any test: points HOME at a fresh temporary folder (with the Documents and
 * .local/share folders that .NET needs on Linux) and keeps discovery announcements on this machine.
 * Servers bind a port from a shared range, so tests run one at a time.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FullSlideRemote.Core.Tests;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Path.Combine(Path.GetTempPath(), "fullslide-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("FULLSLIDE_DISCOVERY_ADDRESS", "127.0.0.1");
    }
}
