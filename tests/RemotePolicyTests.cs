using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BrowserSeguro.Panel;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BrowserSeguro.Tests;

/// <summary>
/// The panel stand-in, started once in-process on its loopback address.
/// </summary>
public sealed class PanelFixture : IDisposable
{
    public const string Server = "http://127.0.0.1:5080/browser-admin/";
    public readonly HttpClient Admin = new() { BaseAddress = new Uri(Server + "admin/") };
    private readonly WebApplication panel = AdminPanel.Start();

    public void Dispose()
    {
        panel.StopAsync().GetAwaiter().GetResult();
        Admin.Dispose();
    }
}

/// <summary>
/// Every test that reads or writes Vault files runs in this one sequential collection.
/// </summary>
[CollectionDefinition("Vault")]
public sealed class VaultCollection : ICollectionFixture<PanelFixture>;

[Collection("Vault")]
public sealed class RemotePolicyTests
{
    private readonly PanelFixture panel;

    public RemotePolicyTests(PanelFixture panel)
    {
        this.panel = panel;
        Directory.CreateDirectory(Vault.Folder);
    }

    private static string RecordFile => Path.Combine(Vault.Folder, "managed-policy.dat");

    private static ManagedPolicy Clone(ManagedPolicy record) => JsonSerializer.Deserialize<ManagedPolicy>(JsonSerializer.Serialize(record))!;

    private async Task<JsonElement> Admin(string path, object? body = null)
    {
        using var response = await panel.Admin.PostAsJsonAsync(path, body ?? new { });
        response.EnsureSuccessStatusCode();
        return response.StatusCode == HttpStatusCode.NoContent ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<JsonElement[]> Read(string name) => (await panel.Admin.GetFromJsonAsync<JsonElement[]>(name))!;

    /// <summary>
    /// A new device linked through a registration ticket, as --install-managed-policy leaves it.
    /// </summary>
    private static async Task<RemotePolicy> Registered()
    {
        File.Delete(RecordFile);
        RemotePolicy.Install(new ManagedPolicy { ServerUrl = PanelFixture.Server, AccountEmail = "ana@example.com" });
        var remote = new RemotePolicy(true);
        Assert.True(await remote.Sync());
        return remote;
    }

    private async Task<RemotePolicy> Approved()
    {
        var remote = await Registered();
        await Admin($"devices/{remote.Current!.DeviceId}/approve");
        Assert.True(await remote.Sync());
        return remote;
    }

    [Fact]
    public async Task Disabled_link_is_inert_and_an_unreadable_record_does_not_throw()
    {
        var remote = new RemotePolicy(false);
        Assert.Null(remote.Current);
        Assert.False(await remote.Sync());
        remote.Audit("https://example.com/", "navigation");
        File.WriteAllBytes(RecordFile, [1, 2, 3]);
        Assert.Null(new RemotePolicy(true).Current);
    }

    [Fact]
    public async Task Ticket_registers_a_pending_verified_device()
    {
        var record = (await Registered()).Current!;
        Assert.True(record is { Verified: true, Pending: true, Revoked: false, AccountEmail: "ana@example.com" });
        Assert.NotEmpty(record.Token);
        Assert.True(new RemotePolicy(true).Current!.Verified);
    }

    [Fact]
    public async Task Approval_is_seen_once()
    {
        var remote = await Approved();
        Assert.True(remote.Current is { Verified: true, Pending: false, Revoked: false });
        Assert.False(await remote.Sync());
    }

    [Fact]
    public async Task Published_policy_raises_the_revision()
    {
        var remote = await Approved();
        var revision = remote.Current!.Revision;
        var published = await Admin("policy", new { corporate = true, allowed = new[] { "example.org" } });
        Assert.True(await remote.Sync());
        Assert.Equal(revision + 1, remote.Current.Revision);
        Assert.Equal(published.GetProperty("revision").GetInt32(), remote.Current.Revision);
        Assert.Equal(["example.org"], remote.Current.Policy.Allowed);
    }

    [Fact]
    public async Task Revocation_is_seen()
    {
        var remote = await Approved();
        await Admin($"devices/{remote.Current!.DeviceId}/revoke");
        Assert.True(await remote.Sync());
        Assert.True(remote.Current is { Verified: true, Revoked: true });
    }

    [Fact]
    public async Task Enroll_accepts_a_panel_code_once()
    {
        var code = (await Admin("codes", new { accountEmail = "bia@example.com" })).GetProperty("code").GetString()!;
        File.Delete(RecordFile);
        var remote = new RemotePolicy(true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => remote.Enroll(PanelFixture.Server, "ERRADO"));
        Assert.Null(remote.Current);
        await remote.Enroll(PanelFixture.Server.TrimEnd('/'), code);
        Assert.True(remote.Current is { Verified: true, Pending: false, AccountEmail: "bia@example.com", ServerUrl: PanelFixture.Server });
        Assert.True(new RemotePolicy(true).Current!.Verified);
        await Assert.ThrowsAsync<InvalidOperationException>(() => remote.Enroll(PanelFixture.Server, code));
    }

    [Theory]
    [InlineData("http://painel.example/browser-admin/")]
    [InlineData("ftp://127.0.0.1/browser-admin/")]
    [InlineData("painel.example")]
    public async Task Enroll_refuses_an_address_that_is_not_https_or_loopback(string address)
    {
        await Assert.ThrowsAsync<FormatException>(() => new RemotePolicy(true).Enroll(address, "CODIGO"));
    }

    [Fact]
    public async Task Install_accepts_a_signed_record_and_refuses_a_tampered_one()
    {
        var record = (await Approved()).Current!;
        File.Delete(RecordFile);
        RemotePolicy.Install(Clone(record));
        Assert.True(new RemotePolicy(true).Current!.Verified);
        File.Delete(RecordFile);
        var tampered = Clone(record);
        tampered.Policy.AllowHistory = true;
        Assert.Throws<CryptographicException>(() => RemotePolicy.Install(tampered));
        Assert.False(File.Exists(RecordFile));
    }

    [Fact]
    public async Task Signature_refuses_a_changed_policy_device_or_origin()
    {
        var record = (await Approved()).Current!;
        var copy = Clone(record);
        PolicySignature.Verify(copy);
        Assert.True(copy.Verified);
        foreach (var change in new Action<ManagedPolicy>[]
        {
            r => r.Policy.Allowed = ["example.net"],
            r => r.DeviceId = "outro-dispositivo",
            r => r.ServerUrl = "http://localhost:5080/browser-admin/"
        })
        {
            copy = Clone(record);
            change(copy);
            Assert.Throws<CryptographicException>(() => PolicySignature.Verify(copy));
            Assert.False(copy.Verified);
        }
    }

    [Fact]
    public async Task Audit_and_inventory_reach_the_panel()
    {
        await Admin("policy", new { corporate = true, allowed = new[] { "example.com" }, auditEnabled = true });
        var remote = await Approved();
        var id = remote.Current!.DeviceId;
        remote.Audit("https://example.com/pagina?segredo=1#parte", "navigation");
        await DeviceInventory.Contact();
        var inventory = Assert.Single(await Read("inventory"), e => e.GetProperty("deviceId").GetString() == id);
        Assert.Equal("1.0.0", inventory.GetProperty("appVersion").GetString());
        JsonElement[] audit = [];
        for (var i = 0; i < 50 && !audit.Any(e => e.GetProperty("deviceId").GetString() == id); i++)
        {
            await Task.Delay(100);
            audit = await Read("audit");
        }
        var entry = Assert.Single(audit, e => e.GetProperty("deviceId").GetString() == id);
        Assert.Equal(("https://example.com/pagina", "navigation"), (entry.GetProperty("url").GetString(), entry.GetProperty("kind").GetString()));
    }
}
