using System.IO;

namespace BrowserSeguro;

/// <summary>
/// Per profile, a marker file in the vault folder means the local password is turned off.
/// </summary>
internal static class LocalPasswordAccess
{
    private static string Marker(bool personal) => Path.Combine(Vault.Folder, personal ? "local-password-off-personal" : "local-password-off");

    internal static bool Load(bool personal) => !File.Exists(Marker(personal));

    internal static void Remove(bool personal)
    {
        Directory.CreateDirectory(Vault.Folder);
        File.WriteAllBytes(Marker(personal), []);
    }

    internal static void Require(bool personal)
    {
        if (File.Exists(Marker(personal)))
            File.Delete(Marker(personal));
    }
}
