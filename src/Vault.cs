using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrowserSeguro;

internal static class Vault
{
    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Browser_Seguro");

    /// <summary>
    /// DPAPI for the current Windows user: protect when true, unprotect when false.
    /// </summary>
    internal static byte[] Transform(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Null until a local password was created. The personal profile always gets its own local
    /// policy, whatever was stored.
    /// </summary>
    internal static State? Load(bool personal)
    {
        var state = Read<State>("state.dat");
        if (state != null && personal)
            state.Policy = Policy.LocalPersonal();
        return state;
    }

    internal static T? Read<T>(string name) where T : class
    {
        var file = Path.Combine(Folder, name);
        return File.Exists(file) ? JsonSerializer.Deserialize<T>(Transform(File.ReadAllBytes(file), false)) : null;
    }

    internal static void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(Path.Combine(Folder, name), Transform(JsonSerializer.SerializeToUtf8Bytes(value), true));
    }
}
