using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    private static readonly HttpClient UpdateClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private const string UpdateUnavailable = "Não foi possível verificar as atualizações. Tente novamente mais tarde.";

    private static bool Newer(string version, string than) => Version.Parse(version) > Version.Parse(than);

    /// <summary>
    /// Checks the update host. A company minimum above this version opens the recovery window
    /// instead; nothing installs until the user clicks. Only one update window is open at a time.
    /// </summary>
    private async Task CheckUpdates(bool manual)
    {
        bool Open() => OwnedWindows.Cast<Window>().Any(w => w is UpdateReadyWindow or RecoveryWindow);
        if (previewMode || Open()) return;
        try
        {
            var light = library.Preferences.LightMode;
            if (Newer(ActivePolicy.MinimumBrowserVersion, RemotePolicy.AppVersion))
            {
                // The window passes the required version; an older latest release is refused.
                new RecoveryWindow(remote, async required =>
                {
                    var latest = await LatestUpdate();
                    if (Newer(required, latest.Version)) throw new InvalidOperationException("A versão exigida ainda não está disponível para download.");
                    await InstallUpdate(latest);
                }) { Owner = this }.Show();
                return;
            }
            var update = await LatestUpdate();
            // Another check may have opened a window during the download.
            if (Open()) return;
            if (Newer(update.Version, RemotePolicy.AppVersion))
                new UpdateReadyWindow(update.Version, light, async window =>
                {
                    window.Close();
                    status.Text = "Baixando e verificando a atualização…";
                    try { await InstallUpdate(update); }
                    catch (Exception ex) { status.Text = ex.Message; }
                }) { Owner = this }.Show();
            else if (manual)
                UpdateReadyWindow.Notice("Você está atualizado", "O Browser Seguro já está na versão mais recente disponível. As próximas atualizações serão verificadas automaticamente.", RemotePolicy.AppVersion, light, false).With(w => w.Owner = this).Show();
        }
        catch { if (manual) status.Text = UpdateUnavailable; }
    }

    private static async Task<BrowserUpdate> LatestUpdate()
    {
        try
        {
            using var manifest = JsonDocument.Parse(await UpdateClient.GetStringAsync("https://updates.example/browser-admin/updates/latest.json"));
            return BrowserUpdate.Parse(manifest.RootElement);
        }
        catch { throw new InvalidOperationException(UpdateUnavailable); }
    }

    /// <summary>
    /// Downloads the installer to a temporary file, starts it only when its size and SHA-256 match
    /// the manifest, and closes the browser so it can install. A failure deletes the file and
    /// throws with a message for the user.
    /// </summary>
    private static async Task InstallUpdate(BrowserUpdate update)
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(update.Url).LocalPath));
        try
        {
            await using (var download = await UpdateClient.GetStreamAsync(update.Url))
            await using (var target = File.Create(file))
                await download.CopyToAsync(target);
            string hash;
            await using (var check = File.OpenRead(file))
                hash = check.Length == update.Bytes ? Convert.ToHexStringLower(await SHA256.HashDataAsync(check)) : "";
            if (hash != update.Hash) throw new InvalidDataException();
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch
        {
            try { File.Delete(file); } catch { }
            throw new InvalidOperationException("Não foi possível baixar, verificar ou iniciar a atualização. Tente novamente mais tarde.");
        }
        Application.Current.Shutdown();
    }
}
