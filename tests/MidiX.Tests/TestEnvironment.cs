using System.Runtime.CompilerServices;

namespace TORLARIA.Core.MidiX.Tests;

internal static class TestEnvironment
{
    /// <summary>Points the application-data folder at a private temporary folder, so no test touches the user's settings.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        string folder = Path.Combine(Path.GetTempPath(), "midix-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }
}
