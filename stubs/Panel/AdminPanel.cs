// Stand-in for the company's administration panel: the server side of RemotePolicy's protocol, in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrowserSeguro.Panel;

/// <summary>
/// Device endpoints under /browser-admin/api/ and, without authentication (a local stand-in only),
/// admin endpoints under /browser-admin/admin/: POST codes {accountEmail} → {code},
/// POST devices/{id}/approve, POST devices/{id}/revoke, POST policy (the policy JSON) → {revision},
/// GET audit, GET inventory.
/// </summary>
public static class AdminPanel
{
    private const string Origin = "https://browser.example";

    /// <summary>
    /// What a pending or revoked device receives: a corporate policy that allows no site.
    /// </summary>
    private static readonly JsonElement Locked = JsonSerializer.SerializeToElement(new { corporate = true });

    private sealed class Device
    {
        public string Id = "", AccountEmail = "", Token = "";
        public bool Pending, Revoked;
    }

    public static WebApplication Start(string url = "http://127.0.0.1:5080")
    {
        var key = RSA.Create();
        using (var pem = new StreamReader(typeof(AdminPanel).Assembly.GetManifestResourceStream("BrowserSeguro.Panel.panel-private-key.pem")!))
            key.ImportFromPem(pem.ReadToEnd());
        var keyId = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()))[..16];
        var devices = new Dictionary<string, Device>();
        var codes = new Dictionary<string, string>();
        var gate = new object();
        // The published policy must be one that Policy.Validate leaves unchanged, or the client
        // refuses the signature.
        var policy = JsonSerializer.SerializeToElement(new { corporate = true, allowed = new[] { "example.com" } });
        var revision = 1;

        static string Text(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        // The device whose bearer token came with the request, when the body names that device.
        Device? Bearer(HttpRequest request, JsonElement body) =>
            request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") &&
            devices.Values.FirstOrDefault(d => d.Token == header[7..]) is { } device && device.Id == Text(body, "deviceId") ? device : null;

        object Envelope(Device device, string token)
        {
            var content = device.Pending || device.Revoked ? Locked : policy;
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = 1,
                serverOrigin = Origin,
                accountEmail = device.AccountEmail,
                deviceId = device.Id,
                tokenHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(device.Token))),
                revision,
                pending = device.Pending,
                revoked = device.Revoked,
                policy = content
            });
            var signedPolicy = new
            {
                algorithm = "RS256",
                keyId,
                payload = Convert.ToBase64String(payload),
                signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            };
            return new { revision, pending = device.Pending, revoked = device.Revoked, accountEmail = device.AccountEmail, deviceId = device.Id, token, policy = content, signedPolicy };
        }

        // A new device: pending when it registers itself, approved when it brings a valid one-time code.
        IResult Add(string id, string accountEmail, bool pending)
        {
            var device = devices[id] = new Device { Id = id, AccountEmail = accountEmail, Token = NewToken(), Pending = pending };
            return Results.Ok(Envelope(device, device.Token));
        }

        IResult Change(string id, Action<Device> change)
        {
            lock (gate)
            {
                if (!devices.TryGetValue(id, out var device))
                    return Results.NotFound();
                change(device);
                return Results.NoContent();
            }
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var api = app.MapGroup("/browser-admin");
        api.MapPost("/api/register", (JsonElement body) =>
        {
            lock (gate)
                return Text(body, "deviceId") is { Length: > 0 } id && !devices.ContainsKey(id) ? Add(id, Text(body, "accountEmail"), true) : Results.BadRequest();
        });
        api.MapPost("/api/enroll", (JsonElement body) =>
        {
            lock (gate)
                return Text(body, "deviceId") is { Length: > 0 } id && !devices.ContainsKey(id) && codes.Remove(Text(body, "code"), out var accountEmail)
                    ? Add(id, accountEmail, false)
                    : Results.BadRequest();
        });
        api.MapPost("/api/policy", (HttpRequest request, JsonElement body) =>
        {
            lock (gate)
                return Bearer(request, body) is { } device ? Results.Ok(Envelope(device, "")) : Results.Unauthorized();
        });
        // Only an approved device reports audit and inventory.
        foreach (var (name, list) in new[] { ("audit", new List<JsonElement>()), ("inventory", new List<JsonElement>()) })
        {
            api.MapPost("/api/" + name, (HttpRequest request, JsonElement body) =>
            {
                lock (gate)
                {
                    if (Bearer(request, body) is not { Pending: false, Revoked: false })
                        return Results.Unauthorized();
                    list.Add(body.Clone());
                    return Results.NoContent();
                }
            });
            api.MapGet("/admin/" + name, () =>
            {
                lock (gate)
                    return list.ToArray();
            });
        }
        api.MapPost("/admin/codes", (JsonElement body) =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
            lock (gate)
                codes[code] = Text(body, "accountEmail");
            return new { code };
        });
        api.MapPost("/admin/devices/{id}/approve", (string id) => Change(id, device => device.Pending = false));
        api.MapPost("/admin/devices/{id}/revoke", (string id) => Change(id, device => device.Revoked = true));
        api.MapPost("/admin/policy", (JsonElement body) =>
        {
            if (body.ValueKind != JsonValueKind.Object)
                return Results.BadRequest();
            lock (gate)
            {
                policy = body.Clone();
                return Results.Ok(new { revision = ++revision });
            }
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
