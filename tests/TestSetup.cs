using System.Runtime.CompilerServices;

namespace BrowserSeguro.Tests;

static class TestSetup
{
    /// <summary>
    /// Runs before any test touches Vault: its folder then lands in a fresh temporary data home.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        var home = Path.Combine(Path.GetTempPath(), "browser-seguro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
}
