using System.Security.Cryptography;

namespace BrowserSeguro;

/// <summary>
/// One local access password per Windows user, shared by both profiles.
/// </summary>
internal sealed class SecurityStore
{
    private const int Iterations = 310000;

    internal void Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        Vault.Write("state.dat", new State
        {
            Policy = new Policy { Corporate = true },
            Salt = salt,
            Hash = Hash(password, salt, Iterations),
            Iterations = Iterations
        });
    }

    /// <summary>
    /// Null when no password was created yet.
    /// </summary>
    internal bool? Verify(string password) => Vault.Load(false) is { } state
        ? CryptographicOperations.FixedTimeEquals(Hash(password, state.Salt, state.Iterations), state.Hash)
        : null;

    private static byte[] Hash(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
}
