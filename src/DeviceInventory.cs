using System.Net.Http;

namespace BrowserSeguro;

/// <summary>
/// Tells the panel which version runs on this computer. It runs from a timer, so network errors
/// are dropped until the next round.
/// </summary>
internal static class DeviceInventory
{
    internal static async Task Contact()
    {
        if (new RemotePolicy(true).Current is not { Verified: true, Pending: false, Revoked: false } record)
            return;
        try
        {
            var body = new { deviceId = record.DeviceId, appVersion = RemotePolicy.AppVersion, os = Environment.OSVersion.VersionString, machine = Environment.MachineName };
            (await RemotePolicy.Send(record.ServerUrl, "api/inventory", body, record.Token)).Dispose();
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException)
        {
        }
    }
}
