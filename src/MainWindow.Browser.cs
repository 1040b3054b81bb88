/*
 * Builds and runs the protected browsing surface of the main window. OpenBrowser first checks the
 * gate and the remote device state. It then either resumes a suspended session or loads the
 * protected library and builds the tabs, toolbar, favorites bar and a WebView2 viewport under a
 * gate overlay, and creates a WebView2 environment locked down by ActivePolicy. Handlers on the
 * core check requests, navigations, downloads, permissions and certificate errors against the
 * policy, and keep the address bar, title, tab list and history buttons in sync. Most handlers and
 * async continuations first confirm that browser still refers to the same WebView2 and the session
 * is not locked, so a later rebuild or lock makes earlier work a no-op. The remaining methods
 * handle address entry, reload, history, home page, full screen, zoom and clearing browsing data,
 * and send disallowed targets to the policy block screen.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    async Task OpenBrowser()
    {
        CloseSettings();
        if (!WorkCanOpen) { Gate(); return; }
        // The personal profile skips all three remote checks. For the work profile, a missing
        // remote.Current fails this first check unless previewMode is set, while the revoked and
        // pending checks below do nothing on null.
        if (!personalProfile && !previewMode && remote.Current?.Verified != true) { Lock(); status.Text = "Aguarde o registro automático com conexão à internet."; return; }
        if (!personalProfile && remote.Current?.Revoked == true) { Lock(); status.Text = "Dispositivo revogado. Procure o administrador."; return; }
        if (!personalProfile && remote.Current?.Pending == true) { Lock(); status.Text = "Aguardando aprovação no painel."; return; }
        // Resume path: taken only when the lock kept the page content and the existing core is
        // still alive, so page state survives without recreating the WebView2.
        if (sessionLocked && retainedContent != null && browser?.CoreWebView2 != null)
        {
            // While the suspension is awaited, another OpenBrowser or a reset can replace browser
            // or clear retainedContent; in that case this resume is abandoned.
            var retainedBrowser = browser; await sessionSuspension;
            if (!ReferenceEquals(retainedBrowser, browser) || retainedContent == null) return;
            sessionLocked = false;
            if (gateOverlay != null) { gateOverlay.Content = null; gateOverlay.Visibility = Visibility.Collapsed; }
            // The WebView stays Hidden while SiteBlocked so the block screen stays in front;
            // resetting activity restarts the idle-lock timer.
            retainedContent = null; browser.CoreWebView2.Resume(); Title = browser.CoreWebView2.DocumentTitle + " · Browser Seguro · " + ProfileLabel; browser.Visibility = SiteBlocked ? Visibility.Hidden : Visibility.Visible; windowHeader.Visibility = Visibility.Collapsed; activity.Reset(Environment.TickCount64);
            if (configureProfileOnOpen) { configureProfileOnOpen = false; EditProfile(); }
            return;
        }
        sessionLocked = false;
        // The timeout is in milliseconds, so 15 minutes gives 900000. Setting browser to null
        // makes any pending continuation from an earlier OpenBrowser fail its ReferenceEquals
        // check.
        activity.Timeout = ActivePolicy.SessionLockMinutes * 60000L; addressSuggestions?.Dispose(); addressSuggestions = null; browser?.Dispose(); browser = null;
        try
        {
            // The policy is applied and the library saved before any UI is built. A read failure
            // locks with a preserve-data message instead of starting with an empty library.
            library = BrowserLibrary.Load(LibraryFile);
            library.Apply(ActivePolicy); SaveLibrary();
        }
        catch { Lock(); status.Text = "Falha ao ler a biblioteca protegida. Preserve os dados e procure o administrador."; return; }
        RestoreSessionSnapshot(false);
        var layout = new DockPanel(); var topArea = new StackPanel();
        // A session with no tabs left after the snapshot restore gets one blank tab so activeTab
        // always points at an entry.
        if (tabs.Count == 0) { tabs.Add(new PageEntry("", "Nova guia", "", DateTimeOffset.Now)); activeTab = 0; }
        tabStrip = new BrowserTabStrip(this, async index => await ActivateTab(index, false), async index => await CloseTab(index), NewTab); tabStrip.Render(tabs, activeTab);
        topArea.Children.Add(tabStrip);
        backButton = BrowserToolbar.Icon("\uE72B", "Voltar", () => NavigateHistory(false));
        forwardButton = BrowserToolbar.Icon("\uE72A", "Avançar", () => NavigateHistory(true));
        // Both stay disabled until HistoryChanged reports what the core can do.
        backButton.IsEnabled = forwardButton.IsEnabled = false;
        windowHeader.Visibility = Visibility.Collapsed;
        // Getters such as the zoom, policy, profile and favorites-bar lambdas are read when the
        // menu uses them, so they reflect current values. The Register callbacks let the toolbar
        // hand back refresh actions that are stored in fields.
        var actions = new BrowserMenuActions(ClearSession, Lock, Home, ShowDownloads, ShowExtensions, Updates, FindInPage, PrintPage, SavePage, CopyAddress, ToggleFullScreen, ShowSettings, ShowHelp, SetZoom, () => browser?.ZoomFactor ?? 1, () => CanUsePage)
        { NewTab = NewTab, Tabs = ShowTabs, NewWindow = NewWindow, Private = TogglePrivate, History = () => ShowPages(false), Favorites = () => ShowPages(true), ToggleFavorite = ToggleFavorite, IsFavorite = IsCurrentFavorite, ToggleFavoritesBar = ToggleFavoritesBar, GetFavoritesBar = () => library.Preferences.ShowFavoritesBar, RegisterFavoriteRefresh = action => refreshFavoriteStar = action, Passwords = ShowPasswords, Translate = ShowTranslation, Ai = OpenAi, RegisterSearchExpansion = action => setSearchExpanded = action, Profile = ShowProfile, GetProfile = () => library.Profile, RegisterProfileRefresh = action => refreshProfileAvatar = action, RegisterProfileAnchor = anchor => profileAnchor = anchor, ToggleTheme = ToggleTheme, LightMode = () => library.Preferences.LightMode, SwitchProfile = ShowProfileSwitcher, ProfileScope = personalProfile ? "Pessoal" : "Trabalho", Policy = () => ActivePolicy, IsPrivate = () => incognito };
        topArea.Children.Add(BrowserToolbar.Build(address, backButton, forwardButton, ReloadPage, ActivePolicy.BlockDownloads, ActivePolicy.BlockExtensions, actions, this)); favoritesBar = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 52 };
        topArea.Children.Add(favoritesBar); RefreshFavorites();
        // The progress bar is reused across rebuilds, and a WPF element can have only one parent,
        // so it is detached first.
        if (progress.Parent is Panel oldParent) oldParent.Children.Remove(progress);
        topArea.Children.Add(progress);
        DockPanel.SetDock(topArea, Dock.Top); layout.Children.Add(topArea);
        var web = new WebView2(); browser = web; allowedNavigation = null;
        policyBlockScreen = PolicyBlockScreen.Create();
        browserViewport = new Grid();
        newTabSurface = CreateNewTabSurface(); browserViewport.Children.Add(newTabSurface); ApplyAppearance();
        // Later grid children draw on top: the new-tab surface sits at the bottom, the hidden
        // WebView above it and the policy block screen above both.
        web.Visibility = Visibility.Hidden; browserViewport.Children.Add(web); browserViewport.Children.Add(policyBlockScreen);
        layout.Children.Add(browserViewport);
        protectedShell = new Grid(); protectedShell.Children.Add(layout);
        gateOverlay = new ContentControl { Visibility = Visibility.Collapsed, Background = Background, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        // Binding the border's visibility to the overlay's means that collapsing the overlay also
        // removes its background, so input reaches the layout.
        var gateRoot = new Border { Background = Background, Child = gateOverlay }; gateRoot.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(Visibility)) { Source = gateOverlay });
        protectedShell.Children.Add(gateRoot); content.Content = protectedShell; activity.Reset(Environment.TickCount64);
        try
        {
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null) { AdditionalBrowserArguments = "--site-per-process", AreBrowserExtensionsEnabled = !ActivePolicy.BlockExtensions };
            // The user data folder depends on the extension policy, so toggling BlockExtensions
            // switches to a separate folder under profileFolder.
            var environment = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(profileFolder, ActivePolicy.BlockExtensions ? "extensions-blocked" : "extensions-approved"), options);
            // A rebuild happened during the await; the orphaned control is disposed and this
            // attempt ends.
            if (!ReferenceEquals(browser, web)) { web.Dispose(); return; }
            // Dispatcher.Invoke marshals to the UI thread; the notice is shown only during a
            // protected session.
            environment.NewBrowserVersionAvailable += (_, _) => Dispatcher.Invoke(() => { if (ProtectedSession) status.Text = "Atualização de segurança do motor disponível. Feche todas as janelas e abra o Browser Seguro novamente."; });
            var controllerOptions = environment.CreateCoreWebView2ControllerOptions();
            controllerOptions.IsInPrivateModeEnabled = incognito;
            await web.EnsureCoreWebView2Async(environment, controllerOptions);
            // This re-check follows each await, because a lock or rebuild can happen at any of
            // them.
            if (!ReferenceEquals(browser, web) || sessionLocked) return;
            var core = web.CoreWebView2;
            if (previewMode) uiFixture?.Invoke(core);
            var extensions = await core.Profile.GetBrowserExtensionsAsync();
            if (!ReferenceEquals(browser, web) || sessionLocked) return;
            // An enabled extension that is not in RuntimeExtensions is rejected when extensions
            // are blocked outright or its id is not approved. The catch below turns the exception
            // into a lock that shows this message.
            if (extensions.Any(e => e.IsEnabled && !RuntimeExtensions.Contains(e.Id) && (ActivePolicy.BlockExtensions || !ActivePolicy.AllowedExtensionIds.Contains(e.Id))))
                throw new UnauthorizedAccessException("Há uma extensão ativa fora da lista aprovada. A navegação foi bloqueada; procure o administrador.");
            core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.IsWebMessageEnabled = false; core.Settings.AreHostObjectsAllowed = false; core.Settings.IsReputationCheckingRequired = true;
            // The scripts are registered in order: the enterprise guard, then the web filter, then
            // the optional ad scripts.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(EnterpriseGuard.Script(ActivePolicy));
            await core.AddScriptToExecuteOnDocumentCreatedAsync(WebFilter.Script(ActivePolicy));
            if (ActivePolicy.BlockAds) { await core.AddScriptToExecuteOnDocumentCreatedAsync(YouTubeAds.Script); await core.AddScriptToExecuteOnDocumentCreatedAsync(TwitchAds.Script); }
            if (!ReferenceEquals(browser, web) || sessionLocked) return;
            // If the runtime throws NotImplementedException for the overload with source kinds,
            // the two-argument filter is registered instead.
            try { core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All); }
            catch (NotImplementedException) { core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All); }
            // Every request made while locked, every write the policy blocks and every disallowed
            // URL gets an empty 403. Top-level documents skip only the AllowsResource check.
            core.WebResourceRequested += (_, e) => { if (sessionLocked || ActivePolicy.BlocksWrite(e.Request.Uri, core.Source, e.Request.Method) || !ActivePolicy.Allows(e.Request.Uri) || (e.ResourceContext != CoreWebView2WebResourceContext.Document && !ActivePolicy.AllowsResource(e.Request.Uri))) e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Blocked by Browser_Seguro", "Content-Type: text/plain"); };
            core.NavigationStarting += (_, e) => {
                if (!ReferenceEquals(browser, web) || sessionLocked) { e.Cancel = true; return; }
                // This fixed address is never loaded; navigating to it is cancelled and shows the
                // block screen.
                if (e.Uri == "https://browser-seguro.invalid/__web-filter-block") { e.Cancel = true; ShowPolicyBlock(); return; }
                if (!ActivePolicy.Allows(e.Uri)) { remote.Audit(e.Uri, "blocked"); e.Cancel = true; ShowPolicyBlock(); return; }
                // NavigationCompleted treats a page as allowed only when its id matches this
                // value, so the completion of a cancelled or superseded navigation does not reveal
                // the view.
                allowedNavigation = e.NavigationId;
                // While an embedded settings or feature pane is open, the WebView stays hidden
                // behind it.
                if (embeddedSettings == null && embeddedFeature == null) web.Visibility = Visibility.Visible;
            };
            // Disallowed frames are cancelled silently, with no block screen.
            core.FrameNavigationStarting += (_, e) => { if (!ActivePolicy.Allows(e.Uri)) e.Cancel = true; };
            // Handled prevents a separate popup window. The target and user-initiated flag are
            // captured before queuing, and the queued work re-checks the browser and session
            // before opening the link.
            core.NewWindowRequested += (_, e) => { e.Handled = true; var target = e.Uri; var clicked = e.IsUserInitiated; Dispatcher.BeginInvoke(new Action(async () => { if (!ReferenceEquals(browser, web) || !ProtectedSession) return; await OpenRequestedLink(target, clicked); })); };
            core.DownloadStarting += (_, e) => {
                // Cancelled when locked, when downloads are disabled, or when the source URL is
                // disallowed.
                if (sessionLocked || ActivePolicy.BlockDownloads || !ActivePolicy.Allows(e.DownloadOperation.Uri)) { e.Cancel = true; status.Text = "Download bloqueado pela política central."; return; }
                // Preview mode writes to a fixed test path. Otherwise a save dialog pre-filled
                // with the suggested file name decides the path, and dismissing it cancels the
                // download.
                if (previewMode && testDownloadPath != null) e.ResultFilePath = testDownloadPath; else { var dialog = new SaveFileDialog { FileName = System.IO.Path.GetFileName(e.ResultFilePath) }; if (dialog.ShowDialog(this) != true) { e.Cancel = true; return; } e.ResultFilePath = dialog.FileName; }
                // Handled hides the default download UI. The operation stays in downloads until
                // its state leaves InProgress.
                e.Handled = true; var operation = e.DownloadOperation; downloads.Add(operation); operation.StateChanged += (_, _) => { if (operation.State != CoreWebView2DownloadState.InProgress) downloads.Remove(operation); };
            };
            // Every permission request is denied, certificate errors always cancel the load, and
            // external URI schemes never launch.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            core.LaunchingExternalUriScheme += (_, e) => { e.Cancel = true; };
            // The tab entry keeps only URLs the policy allows, so a restored tab never reopens a
            // blocked address.
            core.SourceChanged += (_, _) => { if (ReferenceEquals(browser, web) && !sessionLocked && !SiteBlocked) { DisplayAddress(core.Source); if (activeTab < tabs.Count && ActivePolicy.Allows(core.Source)) tabs[activeTab] = tabs[activeTab] with { Url = core.Source }; } };
            core.DocumentTitleChanged += (_, _) => { if (ReferenceEquals(browser, web) && !sessionLocked && !SiteBlocked) { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Browser Seguro" : core.DocumentTitle + " · Browser Seguro"; if (activeTab < tabs.Count && ActivePolicy.Allows(core.Source)) { tabs[activeTab] = tabs[activeTab] with { Url = core.Source, Title = core.DocumentTitle }; tabStrip?.Render(tabs, activeTab); } } };
            core.HistoryChanged += (_, _) => { if (ReferenceEquals(browser, web)) { backButton.IsEnabled = core.CanGoBack; forwardButton.IsEnabled = core.CanGoForward; } };
            // Registered after the policy handler, it shows progress only when e.Cancel is not set
            // at the time it runs.
            core.NavigationStarting += (_, e) => { if (!e.Cancel) progress.Visibility = Visibility.Visible; };
            core.NavigationCompleted += (_, e) => {
                if (!ReferenceEquals(browser, web) || sessionLocked) return;
                progress.Visibility = Visibility.Collapsed;
                // History, the favorites refresh and the navigation audit happen only for a
                // successful, matching and still-allowed page.
                if (e.IsSuccess && allowedNavigation == e.NavigationId && ActivePolicy.Allows(core.Source)) { policyBlockScreen.Visibility = Visibility.Collapsed; web.Visibility = embeddedSettings == null && embeddedFeature == null ? Visibility.Visible : Visibility.Hidden; DisplayAddress(core.Source); RecordPage(core.Source, core.DocumentTitle); RefreshFavorites(); remote.Audit(core.Source, "navigation"); Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Browser Seguro" : core.DocumentTitle + " · Browser Seguro"; }
                // OperationCanceled is excluded because policy blocks and superseded navigations
                // end that way.
                if (!SiteBlocked && !e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) status.Text = "Não foi possível carregar a página. Verifique a conexão e as regras.";
            };
            // A chosen suggestion is applied only while the session is protected, and it goes
            // through NavigateAddress and its policy check.
            addressSuggestions = new AddressSuggestionsPopup(this, address, text => SiteSuggestions.Find(text, ActivePolicy, library.Favorites, library.History, incognito), url => { if (ProtectedSession) { address.Text = url; NavigateAddress(); } }, expanded => setSearchExpanded?.Invoke(expanded));
            web.ZoomFactor = library.Preferences.DefaultZoom; ApplyMemoryMode();
            // Clearing the flag first makes the restore run once per open; an empty saved URL
            // leaves the new-tab surface showing.
            if (restoreTabsOnOpen && activeTab < tabs.Count) { restoreTabsOnOpen = false; address.Text = tabs[activeTab].Url; if (address.Text.Length > 0) NavigateAddress(); }
            status.Text = "";
            if (configureProfileOnOpen) { configureProfileOnOpen = false; EditProfile(); }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only the attempt that is still current reports an error, so a superseded attempt
            // cannot lock a newer session.
            if (!ReferenceEquals(browser, web) || sessionLocked) return;
            Lock(); status.Text = ex.Message;
        }
        catch
        {
            if (!ReferenceEquals(browser, web) || sessionLocked) return;
            Lock(); status.Text = "Não foi possível iniciar o navegador protegido. Verifique o Microsoft Edge WebView2 Runtime.";
        }
    }
    /// <summary>
    /// Clearing allowedNavigation stops a pending completion from revealing the page; Stop halts
    /// the load behind the block screen.
    /// </summary>
    void ShowPolicyBlock()
    {
        if (browser == null || policyBlockScreen == null) return;
        allowedNavigation = null;
        browser.Visibility = Visibility.Hidden;
        policyBlockScreen.Visibility = Visibility.Visible;
        browser.CoreWebView2?.Stop();
        address.Clear(); Title = "Browser Seguro"; status.Text = ""; progress.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Collapsing the selection and scrolling home keeps the start of a long URL visible.
    /// </summary>
    void DisplayAddress(string url) { address.Text = url; address.Select(0, 0); address.ScrollToHome(); }
    void AddressEnter(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && browser?.CoreWebView2 != null) { NavigateAddress(); e.Handled = true; } }
    void NavigateAddress()
    {
        CloseSettings();
        addressSuggestions?.Close();
        if (browser?.CoreWebView2 == null) return;
        // NavigationTarget is checked against the policy before Navigate, so typed text cannot
        // bypass the block screen.
        var target = NavigationTarget(address.Text, library.Preferences.SearchEngine);
        if (ActivePolicy.Allows(target)) browser.CoreWebView2.Navigate(target); else ShowPolicyBlock();
    }
    void ReloadPage()
    {
        CloseSettings();
        if (browser?.CoreWebView2 == null || SiteBlocked) return;
        var source = browser.CoreWebView2.Source;
        // Blank or about:blank pages have nothing to reload.
        if (string.IsNullOrWhiteSpace(source) || source == "about:blank") return;
        if (!ActivePolicy.Allows(source)) { ShowPolicyBlock(); return; }
        status.Text = ""; browser.Reload();
    }
    void NavigateHistory(bool forward)
    {
        // While an embedded pane is open, back and forward close it instead of navigating.
        if (embeddedSettings != null || embeddedFeature != null) { CloseSettings(); return; }
        if (!ProtectedSession) return;
        // An expired idle timer locks instead of navigating.
        if (activity.Expired(Environment.TickCount64)) { Lock(); return; }
        if (forward) { if (browser?.CanGoForward == true) browser.GoForward(); } else if (browser?.CanGoBack == true) browser.GoBack();
    }
    internal static string NavigationTarget(string value, string searchEngine = "google")
    {
        var text = value.Trim();
        if (text.Length == 0) return "";
        if (text.Contains("://")) return text;
        return text.Any(char.IsWhiteSpace) || !text.Contains('.') ? SettingsPreferences.Search(text, searchEngine) : "https://" + text;
    }
    void Home()
    {
        if (!ProtectedSession || browser?.CoreWebView2 == null) return;
        if (activity.Expired(Environment.TickCount64)) { Lock(); return; }
        var target = library.Preferences.HomePage;
        if (target.Length == 0)
        {
            // Corporate policy uses the first allowed host, which is null only when the list is
            // empty; otherwise the search engine's home host is used.
            var host = ActivePolicy.Corporate ? ActivePolicy.Allowed.FirstOrDefault() : new Uri(SettingsPreferences.Home(library.Preferences.SearchEngine)).Host;
            if (host == null) { status.Text = "Configure um site permitido nas regras para abrir a página inicial."; return; }
            target = "https://" + host;
        }
        address.Text = target; NavigateAddress();
    }
    void Updates() => CheckUpdates(true);
    internal void ToggleMaximize()
    {
        // While in full screen, maximize leaves full screen instead.
        if (fullScreen) { ToggleFullScreen(); return; }
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    void ToggleFullScreen()
    {
        if (!fullScreen)
        {
            savedWindowState = WindowState;
            // RestoreBounds gives the normal-size rectangle when the window is maximized or
            // minimized.
            savedBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            var bounds = ResponsiveWindow.MonitorBounds(this, false);
            // The window is switched to Normal first so the monitor bounds size the window itself
            // rather than its restore bounds.
            WindowState = WindowState.Normal;
            ResizeMode = ResizeMode.NoResize;
            WindowChrome.GetWindowChrome(this).ResizeBorderThickness = new Thickness(0);
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            fullScreen = true;
            return;
        }
        fullScreen = false;
        ResizeMode = ResizeMode.CanResize;
        WindowChrome.GetWindowChrome(this).ResizeBorderThickness = new Thickness(6);
        // Bounds are applied in Normal state and the saved state is applied last, so a maximized
        // window returns maximized with its old restore size.
        WindowState = WindowState.Normal;
        Left = savedBounds.Left;
        Top = savedBounds.Top;
        Width = savedBounds.Width;
        Height = savedBounds.Height;
        WindowState = savedWindowState;
    }
    /// <summary>
    /// Rounded to two decimals and clamped to 0.5–2: 3 becomes 2, 0.25 becomes 0.5 and 1.234
    /// becomes 1.23.
    /// </summary>
    void SetZoom(double value) { if (browser != null) browser.ZoomFactor = Math.Clamp(Math.Round(value, 2), .5, 2); }
    async void ClearSession()
    {
        // busy keeps overlapping clears from running, and no clear runs during a profile switch.
        if (busy || switchingProfile) return;
        busy = true;
        try
        {
            if (browser?.CoreWebView2 is { } core)
            {
                // The engine's browsing data is cleared first, then the library's history,
                // favorites and logins, then the session snapshot, and finally the session is
                // locked. Without a core nothing is cleared.
                await core.Profile.ClearBrowsingDataAsync();
                library.History.Clear(); library.Favorites.Clear(); library.Logins.Clear(); SaveLibrary();
                if (File.Exists(SnapshotPath)) File.Delete(SnapshotPath);
                LockSession(true, false);
            }
        }
        catch { status.Text = "Não foi possível concluir a limpeza. Tente novamente."; }
        finally { busy = false; }
    }
}
