// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), so the tests run on Linux.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

/// <summary>
/// AES-GCM under a random per-user key kept in the home folder; output is nonce, tag, ciphertext.
/// Both scopes use the user's key here.
/// </summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Dados protegidos inválidos.");
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        // Throws AuthenticationTagMismatchException (a CryptographicException) for altered or foreign bytes.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    /// <summary>
    /// Creates the key on first use, readable only by its owner; the rename fails when another
    /// process won the race, and then its key is used.
    /// </summary>
    private static byte[] LoadKey()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".browser-seguro-dpapi.key");
        if (!File.Exists(file))
        {
            var temporary = file + "." + Guid.NewGuid().ToString("N");
            using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                stream.Write(RandomNumberGenerator.GetBytes(32));
            try
            {
                File.Move(temporary, file);
            }
            catch (IOException)
            {
                File.Delete(temporary);
            }
        }
        return File.ReadAllBytes(file);
    }
}
