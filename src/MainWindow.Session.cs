/*
 * Manages the locked and unlocked states of the browser session: idle tracking, the password gate,
 * teardown and remote policy sync. Activity from WPF events (RecordActivity) and from polled OS
 * input (CheckIdle) feeds one activity tracker, and either path locks the session once it reports
 * expiry. Gate builds the lock screen, which creates or verifies the local password and then calls
 * OpenBrowser. LockSession either hides and suspends a live browser or fully tears it down, and
 * bumps generation so async work started earlier can tell it is stale. SyncPolicy relies on that
 * counter and on the captured remote to drop results that arrive after the session changed.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrowserSeguro
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The label goes in a wrapping, centred TextBlock so long captions fit the narrow gate
        /// panel. The click handler is attached through With, whose result is returned as the
        /// button.
        /// </summary>
        static Button Button(string label, RoutedEventHandler action)
        { return new Button { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }, Margin = new Thickness(4, 3, 4, 3), Padding = new Thickness(12, 5, 12, 5) }.With(b => b.Click += action); }

        /// <summary>
        /// Adds a caption and then the input to the panel, in that order, and returns the input so
        /// the caller can read its Value when the button is clicked.
        /// </summary>
        static PasswordInput Password(StackPanel panel, string label)
        {
            panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6, 8, 2), FontSize = 14 });
            var input = new PasswordInput(label);
            panel.Children.Add(input);
            return input;
        }

        void RecordActivity()
        {
            var now = Environment.TickCount64;
            // Expiry is checked before the reset, so input that arrives after the idle limit locks
            // the session instead of extending it.
            if (ProtectedSession && activity.Expired(now))
            {
                Lock();
                status.Text = $"Sessão bloqueada após {ActivePolicy.SessionLockMinutes} minutos sem atividade.";
                return;
            }
            activity.Reset(now);
        }

        void CheckIdle()
        {
            // Closes the embedded site-password view once its vaultUntil deadline has passed.
            // LockSession sets vaultUntil to 0, so after a lock any open vault view closes on the
            // next poll.
            if (!previewMode && embeddedFeature?.Title == "Senhas dos sites" && Environment.TickCount64 >= vaultUntil) CloseFeature(null);
            var now = Environment.TickCount64;
            var native = NativeActivity.LastInputTick();
            // OS input counts only when it is newer than the last poll and this window is in the
            // foreground, so typing in other applications does not keep the session alive.
            if (native is { } value && value != lastNativeInput && NativeActivity.GetForegroundWindow() == new System.Windows.Interop.WindowInteropHelper(this).Handle)
            {
                // The tick is taken as a 32-bit unchecked difference so it survives wraparound.
                // For example, if the low 32 bits of now are 5 and value is 4294967290, age is 11
                // ms, and now - age maps the input back onto the 64-bit timeline.
                var age = unchecked((uint)now - value);
                activity.Observe(unchecked(now - age));
            }
            // Updated even when the window is not in the foreground, so input made elsewhere is
            // consumed and not credited later when focus returns.
            lastNativeInput = native;
            if (ProtectedSession && activity.Expired(now))
            {
                Lock();
                status.Text = $"Sessão bloqueada após {ActivePolicy.SessionLockMinutes} minutos sem atividade.";
            }
        }

        void ApplyMemoryMode()
        {
            // While locked the WebView is suspended, so its memory level is left alone.
            if (sessionLocked) return;
            var web = browser?.CoreWebView2;
            if (web == null) return;
            // Minimised windows ask WebView2 for low memory use; any other state restores normal.
            // Exceptions from runtimes that reject the setting are ignored.
            try { web.MemoryUsageTargetLevel = WindowState == WindowState.Minimized ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal; }
            catch (NotImplementedException) { }
            catch (NotSupportedException) { }
            catch (COMException) { }
            catch (InvalidOperationException) { }
        }

        void Gate()
        {
            windowHeader.Visibility = Visibility.Visible;
            // A work gate that needs showing takes priority over both the bypass and the password
            // screens.
            if (ShowWorkGateIfRequired()) return;
            if (!requireLocalPassword)
            {
                var bypass = new StackPanel { MaxWidth = 440, Margin = new Thickness(24) };
                bypass.Children.Add(Text("Browser Seguro · Desenvolvimento"));
                bypass.Children.Add(Text("Senha local temporariamente desativada. As políticas da empresa continuam em vigor."));
                bypass.Children.Add(Button("Continuar sem senha", async (_, _) => { requireLocalPassword = false; status.Text = "Abrindo pelas políticas configuradas..."; await OpenBrowser(); }).With(b => b.Tag = "temporary"));
                bypass.Children.Add(Button("Reativar senha de acesso", (_, _) => RestoreLocalPassword()));
                SetGate(new ScrollViewer { Content = bypass, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                status.Text = "";
                return;
            }
            var panel = new StackPanel { MaxWidth = 440, Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center };
            var header = new Grid { Margin = new Thickness(8, 8, 8, 20) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.Children.Add(new Image { Source = Icon, Width = 56, Height = 56, Margin = new Thickness(0, 0, 12, 0) });
            var name = new TextBlock { Text = "Browser Seguro", FontSize = 26, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            header.Children.Add(name);
            panel.Children.Add(header);
            // A null state means no local protection exists yet. The form then switches to create
            // mode with a confirmation field; otherwise it verifies the stored password.
            panel.Children.Add(Text(state == null ? "Crie sua senha local de acesso com pelo menos 9 caracteres." : "Navegação protegida • Informe sua senha de acesso."));
            var access = Password(panel, "Senha de acesso");
            PasswordInput confirm = null;
            if (state == null) confirm = Password(panel, "Confirme a senha de acesso");
            panel.Children.Add(Button(state == null ? "Criar proteção" : "Desbloquear", async (_, _) =>
            {
                var value = access.Value;
                if (state == null)
                {
                    if (value.Length < MyPasswordsService.MinimumMasterLength) status.Text = $"A senha de acesso deve ter pelo menos {MyPasswordsService.MinimumMasterLength} caracteres.";
                    else if (value != confirm.Value) status.Text = "As senhas de acesso não coincidem.";
                    else try { new SecurityStore().Create(value); state = Vault.Load(personalProfile); requireLocalPassword = true; Lock(); } catch { status.Text = "Não foi possível criar a proteção. Tente novamente."; }
                }
                else
                {
                    // Only an explicit true from Verify unlocks; false or null both show the
                    // mismatch message.
                    if (new SecurityStore().Verify(value) == true) { status.Text = "Abrindo..."; await OpenBrowser(); }
                    else status.Text = "A senha de acesso não confere.";
                }
            }));
            if (!previewMode)
            {
                if (state != null) panel.Children.Add(Button("Esqueci minha senha", (_, _) => status.Text = "Procure o suporte técnico para redefinir o acesso."));
                // Registration status text: no registration yet, pending approval, or revoked.
                // Only one applies, in that order.
                if (remote.Current == null || remote.Current.Pending || remote.Current.Revoked) panel.Children.Add(Text(remote.Current == null ? "Aguardando registro automático no painel." : remote.Current.Pending ? "Aguardando aprovação no painel." : "Vínculo revogado. Procure o administrador."));
                // Enrollment by code is offered only to work profiles that have no registration or
                // a revoked one.
                if (!personalProfile && (remote.Current == null || remote.Current.Revoked)) panel.Children.Add(Button("Vincular com código", (_, _) => new EnrollmentWindow(remote, Gate) { Owner = this }.ShowDialog()));
            }
            var gateCard = new Border { Child = panel, Background = (System.Windows.Media.Brush)Resources["PanelBrush"], CornerRadius = new CornerRadius(24), BorderBrush = (System.Windows.Media.Brush)Resources["LineBrush"], BorderThickness = new Thickness(1), MaxWidth = 520, Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            SetGate(new ScrollViewer { Content = gateCard, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            status.Text = "";
        }

        void Lock() => LockSession();

        void LockSession(bool discard = false, bool keepTabs = false)
        {
            // Soft lock: a live browser with its address suggestions is kept, hidden and
            // suspended. If the session is already locked, the early return avoids a second
            // snapshot and suspension.
            if (!discard && browser is { CoreWebView2: not null } && addressSuggestions != null)
            {
                if (sessionLocked) return;
                vaultUntil = 0;
                CloseSettings();
                addressSuggestions?.Close();
                StopDownloads();
                sessionLocked = true;
                busy = false;
                Title = "Browser Seguro · " + ProfileLabel + " · bloqueado";
                // The current content is held so unlocking can show the same page tree again
                // without rebuilding it.
                retainedContent = content.Content;
                browser.Visibility = Visibility.Hidden;
                SaveSessionSnapshot();
                sessionSuspension = SuspendLockedPage();
                Gate();
                return;
            }
            // A full teardown that does not discard always keeps existing tabs. Only discard: true
            // with keepTabs false clears them.
            if (!discard && tabs.Count > 0) keepTabs = true;
            // Tabs are snapshotted for restore only when there are tabs to restore.
            restoreTabsOnOpen = keepTabs && tabs.Count > 0;
            if (restoreTabsOnOpen) SaveSessionSnapshot();
            sessionLocked = false;
            retainedContent = null;
            protectedShell = null;
            gateOverlay = null;
            vaultUntil = 0;
            CloseSettings();
            browserViewport = null;
            if (profileMenu != null) profileMenu.IsOpen = false;
            profileMenu = null;
            profileAnchor = null;
            refreshProfileAvatar = null;
            addressSuggestions?.Dispose();
            addressSuggestions = null;
            if (fullScreen) ToggleFullScreen();
            foreach (var owned in OwnedWindows.Cast<Window>().ToArray()) owned.Close();
            // Bumping generation marks every async operation started before this point as stale;
            // SyncPolicy compares it before applying results.
            generation++;
            tabOperation++;
            tabStrip = null;
            newTabSurface = null;
            if (!keepTabs)
            {
                tabs.Clear();
                activeTab = 0;
                incognito = false;
            }
            address.Clear();
            library = new();
            StopDownloads();
            busy = false;
            progress.Visibility = Visibility.Collapsed;
            // The WebView is disposed only after downloads are stopped and the UI state is
            // cleared, and then the content host is emptied.
            browser?.Dispose();
            browser = null;
            content.Content = null;
            Gate();
        }

        void StopDownloads()
        {
            // Only in-progress downloads are cancelled. Errors from each cancel are swallowed so
            // one failing download does not stop the others from being cancelled.
            foreach (var download in downloads.ToArray()) try { if (download.State == CoreWebView2DownloadState.InProgress) download.Cancel(); }
                catch { }
            downloads.Clear();
        }

        async Task TryOpenWithoutPassword()
        {
            // Work profiles open without a password only when the registration is verified, not
            // pending and not revoked. An existing browser or a busy flag also blocks a second
            // open.
            if (previewMode || !WorkCanOpen || requireLocalPassword || busy || browser != null || (!personalProfile && (remote.Current?.Verified != true || remote.Current.Pending || remote.Current.Revoked))) return;
            busy = true;
            // busy is cleared in finally so a failed OpenBrowser does not block later attempts.
            try { await OpenBrowser(); }
            finally { busy = false; }
        }

        /// <summary>
        /// If the session is already locked, only the gate is redrawn; otherwise Lock closes the
        /// open session first.
        /// </summary>
        void RestoreLocalPassword() { try { LocalPasswordAccess.Require(personalProfile); requireLocalPassword = true; if (sessionLocked) Gate(); else Lock(); } catch { status.Text = "Não foi possível reativar a senha. Tente novamente."; } }

        async Task SyncPolicy()
        {
            if (previewMode || personalProfile || !WorkConsent || !configurationReady) return;
            bool changed = false;
            // The remote and generation are captured before any await, so results from a replaced
            // connection or a session that LockSession reset can be told apart and dropped.
            var syncing = remote;
            int syncGeneration = generation;
            try
            {
                // A verified registration that is already revoked removes work data without
                // contacting the server again.
                if (remote.Current?.Verified == true && remote.Current.Revoked) { await RemoveWorkData(); return; }
                if (await syncing.Sync())
                {
                    if (syncing != remote || syncGeneration != generation || personalProfile) return;
                    if (remote.Current.Revoked) { await RemoveWorkData(); return; }
                    changed = true;
                    library = BrowserLibrary.Load(LibraryFile);
                    library.Apply(ActivePolicy);
                    SaveLibrary();
                    // The new policy discards the live session but keeps its tabs, so the user
                    // unlocks into the same tabs under the new rules.
                    LockSession(discard: true, keepTabs: !remote.Current.Revoked);
                    status.Text = remote.Current.Revoked ? "Acesso revogado pelo painel administrativo." : remote.Current.Pending ? "Aguardando aprovação no painel." : $"Política v{remote.Current.Revision} aplicada. Desbloqueie para continuar.";
                }
            }
            catch
            {
                // Failures from a stale sync are ignored. The unavailable-server message appears
                // only when no browser is open, so it does not overwrite an active session's
                // status.
                if (syncing != remote || syncGeneration != generation) return;
                if (browser == null) status.Text = "Servidor indisponível. A última política recebida continua em vigor.";
            }
            // Runs only after a policy was applied; TryOpenWithoutPassword re-checks its own
            // conditions before opening.
            if (changed) await TryOpenWithoutPassword();
        }

    }
}
