/*
 * Tests the encrypted library file, policy pruning, the password-protected state file and
 * per-profile password markers, all on disk under Vault.Folder. The constructor creates that
 * folder before each test. Tests in the shared "Vault" collection do not run in parallel, since
 * they read and write the same files. Sample gives the tests one login and one history entry to
 * work on.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace BrowserSeguro.Tests;

[Collection("Vault")]
public sealed class StorageTests
{
    public StorageTests() => Directory.CreateDirectory(Vault.Folder);

    private static string StateFile => Path.Combine(Vault.Folder, "state.dat");

    private static BrowserLibrary Sample()
    {
        var library = new BrowserLibrary();
        library.Logins.Add(new SiteLogin("https://example.com", "ana", "segredo-do-site"));
        library.History.Add(new PageEntry("https://example.com/", "Exemplo", "", DateTimeOffset.UtcNow));
        return library;
    }

    [Fact]
    public void Library_round_trips_through_the_vault_without_plain_text()
    {
        var folder = Path.Combine(Vault.Folder, "library-test");
        var file = Path.Combine(folder, "library.dat");
        var library = Sample();
        library.Save(file);
        // The password is checked against the raw bytes decoded as UTF-8, so it must not appear
        // there as readable text.
        Assert.DoesNotContain("segredo-do-site", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        BrowserLibrary.ForgetFolder(folder);
        var loaded = BrowserLibrary.Load(file);
        Assert.NotSame(library, loaded);
        Assert.Equal("segredo-do-site", Assert.Single(loaded.Logins).Password);
        Assert.Equal("Exemplo", Assert.Single(loaded.History).Title);
    }

    [Fact]
    public void Apply_clears_history_and_logins_the_policy_forbids()
    {
        var library = Sample();
        library.Apply(Policy.LocalPersonal());
        Assert.Single(library.Logins);
        Assert.Single(library.History);
        // LocalPersonal keeps both single entries, while a policy with only Corporate set empties
        // both lists.
        library.Apply(new Policy { Corporate = true });
        Assert.Empty(library.Logins);
        Assert.Empty(library.History);
    }

    [Fact]
    public void Security_store_verifies_only_the_created_password()
    {
        // With state.dat gone, Verify returns null rather than false, and Vault.Load(false)
        // returns null.
        File.Delete(StateFile);
        Assert.Null(new SecurityStore().Verify("qualquer-senha"));
        Assert.Null(Vault.Load(false));
        new SecurityStore().Create("senha-correta-1");
        Assert.True(new SecurityStore().Verify("senha-correta-1"));
        Assert.False(new SecurityStore().Verify("senha-errada-1"));
        Assert.DoesNotContain("senha-correta-1", Encoding.UTF8.GetString(File.ReadAllBytes(StateFile)));
        var state = Vault.Load(false)!;
        Assert.True(state.Policy.Corporate);
        // After Create, the non-local state uses a corporate policy, 310000 iterations and a
        // 16-byte salt. The local state's policy is compared with LocalPersonal through their JSON
        // serializations.
        Assert.Equal((310000, 16), (state.Iterations, state.Salt.Length));
        Assert.Equal(JsonSerializer.Serialize(Policy.LocalPersonal()), JsonSerializer.Serialize(Vault.Load(true)!.Policy));
    }

    [Fact]
    public void Local_password_marker_is_per_profile()
    {
        // Removing the false-profile marker leaves the true-profile marker in place, and Require
        // recreates the removed one.
        LocalPasswordAccess.Require(false);
        LocalPasswordAccess.Require(true);
        Assert.True(LocalPasswordAccess.Load(false));
        LocalPasswordAccess.Remove(false);
        Assert.False(LocalPasswordAccess.Load(false));
        Assert.True(LocalPasswordAccess.Load(true));
        LocalPasswordAccess.Require(false);
        Assert.True(LocalPasswordAccess.Load(false));
    }

    [Fact]
    public void Self_test_passes_every_check() => Assert.Equal(0, SelfTest.Run());
}
