using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // Markers in the vault folder: the user's consent to the managed work profile, and a removal
    // of work data that could not finish yet.
    private static string ConsentMarker => Path.Combine(Vault.Folder, "work-consent");
    private static string CleanupMarker => Path.Combine(Vault.Folder, "work-cleanup-pending");
    private static string WorkFolder => Path.Combine(Vault.Folder, "webview");

    private bool WorkConsent => previewMode || File.Exists(ConsentMarker);
    private bool WorkCanOpen => personalProfile || WorkConsent;

    private void SetGate(FrameworkElement gate)
    {
        // While soft-locked the gate covers the live shell; content keeps the WebView underneath.
        if (sessionLocked && gateOverlay is not null)
        {
            gateOverlay.Content = gate;
            gateOverlay.Visibility = Visibility.Visible;
        }
        else content.Content = gate;
    }

    /// <summary>
    /// A gate of texts and buttons, wrapped like the bypass screen of Gate.
    /// </summary>
    private void NoticeGate(params UIElement[] items)
    {
        var panel = new StackPanel { MaxWidth = 440, Margin = new Thickness(24) };
        foreach (var item in items) panel.Children.Add(item);
        SetGate(new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    private Button PersonalProfileButton() => Button("Usar perfil pessoal", async (_, _) => await SwitchProfile(true, true));

    private bool ShowWorkGateIfRequired()
    {
        if (WorkCanOpen) return false;
        NoticeGate(
            Text("Perfil de trabalho gerenciado"),
            Text("Este perfil é gerenciado pela empresa: ela define os sites permitidos, as regras de proteção e pode revogar o acesso a qualquer momento. O perfil pessoal continua independente."),
            Button("Aceitar e continuar", async (_, _) =>
            {
                try
                {
                    Directory.CreateDirectory(Vault.Folder);
                    File.WriteAllBytes(ConsentMarker, []);
                }
                catch { status.Text = "Não foi possível registrar o aceite. Tente novamente."; return; }
                Gate();
                await SyncPolicy();
            }),
            PersonalProfileButton());
        return true;
    }

    private async Task SuspendLockedPage()
    {
        // Suspending only saves resources; a page that cannot be suspended stays as it is and is
        // never reloaded.
        try { if (browser?.CoreWebView2 is { } core) await core.TrySuspendAsync(); }
        catch { }
    }

    private async Task RemoveWorkData()
    {
        LockSession(discard: true);
        BrowserLibrary.ForgetFolder(WorkFolder);
        // The marker survives a failed delete, so the next start finishes the removal.
        Directory.CreateDirectory(Vault.Folder);
        File.WriteAllBytes(CleanupMarker, []);
        NoticeGate(Text("Vínculo revogado. Procure o administrador. O perfil pessoal continua disponível."), PersonalProfileButton());
        // The WebView2 processes release the folder shortly after the view is disposed.
        for (var attempt = 0; attempt < 10 && !FinishPendingWorkCleanup(); attempt++) await Task.Delay(500);
    }

    /// <summary>
    /// Deletes the work folder (library, snapshot and WebView data) when a removal is pending;
    /// true when nothing is left pending.
    /// </summary>
    private static bool FinishPendingWorkCleanup()
    {
        if (!File.Exists(CleanupMarker)) return true;
        try
        {
            if (Directory.Exists(WorkFolder)) Directory.Delete(WorkFolder, true);
            File.Delete(CleanupMarker);
            return true;
        }
        catch { return false; }
    }
}
