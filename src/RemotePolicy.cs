using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrowserSeguro;

/// <summary>
/// The work profile's link to the company's administration panel. Every answer is checked with
/// PolicySignature before it is saved or used.
/// </summary>
internal sealed class RemotePolicy
{
    private const string RecordFile = "managed-policy.dat";
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly bool enabled;

    internal RemotePolicy(bool enabled)
    {
        this.enabled = enabled;
        if (!enabled)
            return;
        // A record that cannot be read or verified never stops the window from opening; it stays
        // unverified (or absent) until a sync replaces it.
        try
        {
            Current = Vault.Read<ManagedPolicy>(RecordFile);
            if (Current != null)
                PolicySignature.Verify(Current);
        }
        catch
        {
        }
    }

    internal ManagedPolicy? Current { get; private set; }

    internal static string AppVersion => typeof(RemotePolicy).Assembly.GetName().Version!.ToString(3);

    internal async Task Enroll(string serverUrl, string code)
    {
        var server = Server(serverUrl).AbsoluteUri;
        var response = await Send(server, "api/enroll", new { deviceId = NewDeviceId(), code }, "");
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            response.Dispose();
            throw new InvalidOperationException("Código de vínculo inválido ou expirado.");
        }
        Accept(server, "", await Envelope(response));
    }

    /// <summary>
    /// Registers when the link has no token yet, otherwise asks for the device's current policy.
    /// True when revision, pending or revoked changed.
    /// </summary>
    internal async Task<bool> Sync()
    {
        if (!enabled)
            return false;
        var record = Current ?? new ManagedPolicy();
        var before = Current is { Verified: true } ? Current : null;
        var response = record.Token.Length == 0
            ? await Send(record.ServerUrl, "api/register", new { deviceId = NewDeviceId(), accountEmail = record.AccountEmail }, "")
            : await Send(record.ServerUrl, "api/policy", new { deviceId = record.DeviceId, revision = record.Revision }, record.Token);
        var current = Accept(record.ServerUrl, record.Token, await Envelope(response));
        return before == null || before.Revision != current.Revision || before.Pending != current.Pending || before.Revoked != current.Revoked;
    }

    /// <summary>
    /// Reports a navigation in the background, only when the verified policy asks for it; never
    /// throws and never sends the query string or fragment.
    /// </summary>
    internal void Audit(string url, string kind)
    {
        if (Current is not { Verified: true, Pending: false, Revoked: false, Policy.AuditEnabled: true } record)
            return;
        var body = new { deviceId = record.DeviceId, url = url.Split('?', '#')[0], kind, at = DateTimeOffset.UtcNow };
        _ = Task.Run(async () =>
        {
            try
            {
                (await Send(record.ServerUrl, "api/audit", body, record.Token)).Dispose();
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// A record carrying a signed policy must verify; one without is a registration ticket that
    /// the next Sync completes.
    /// </summary>
    internal static void Install(ManagedPolicy policy)
    {
        Server(policy.ServerUrl);
        if (policy.SignedPolicy != null)
            PolicySignature.Verify(policy);
        Vault.Write(RecordFile, policy);
    }

    internal static async Task<HttpResponseMessage> Send(string serverUrl, string path, object body, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Server(serverUrl), path))
        {
            Content = JsonContent.Create(body, options: Options)
        };
        if (token.Length != 0)
            request.Headers.Authorization = new("Bearer", token);
        return await Http.SendAsync(request);
    }

    /// <summary>
    /// Only https, or http on this computer (the local stand-in), with a trailing slash added.
    /// </summary>
    private static Uri Server(string address)
    {
        if (!Uri.TryCreate(address.EndsWith('/') ? address : address + "/", UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new FormatException("Informe o endereço HTTPS do painel, por exemplo https://painel.empresa.com.br/browser-admin/.");
        return uri;
    }

    private static string NewDeviceId() => Guid.NewGuid().ToString("N");

    private static async Task<PolicyEnvelope> Envelope(HttpResponseMessage response)
    {
        using (response)
            return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<PolicyEnvelope>(Options)
                ?? throw new FormatException("Resposta inválida do painel.");
    }

    /// <summary>
    /// Turns an answer into the link record; it is saved and becomes Current only once its
    /// signature verifies.
    /// </summary>
    private ManagedPolicy Accept(string serverUrl, string token, PolicyEnvelope envelope)
    {
        var record = new ManagedPolicy
        {
            ServerUrl = serverUrl,
            AccountEmail = envelope.AccountEmail,
            DeviceId = envelope.DeviceId,
            Token = envelope.Token.Length != 0 ? envelope.Token : token,
            Revision = envelope.Revision,
            Pending = envelope.Pending,
            Revoked = envelope.Revoked,
            Policy = envelope.Policy,
            SignedPolicy = envelope.SignedPolicy
        };
        PolicySignature.Verify(record);
        Vault.Write(RecordFile, record);
        return Current = record;
    }
}
