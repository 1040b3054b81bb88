/*
 * Drives the whole Windows UI self-test as one long sequence on the main window, calling its
 * members directly and raising routed Click, key and mouse events on real controls so their
 * handlers run. Every step shares the window's live state (state, library, tabs, the active policy
 * and usually a single CoreWebView2 core), so later steps depend on what earlier ones set up,
 * changed or restored. Each Check records its message and throws on the first failed condition.
 * Screenshots and JSON diagnostics go into the output folder, and the run ends with a results file
 * and an application exit code of 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace BrowserSeguro
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Reached from RunUiTest, which sets uiTestOutput and the fixture hook first; output is
        /// the same folder those diagnostics use. Steps are ordered: for example, the tab checks
        /// expect the incognito session opened just before them, and the profile switch near the
        /// end expects the work profile's tabs still in place.
        /// </summary>
        async Task TestWindowsUiAsync(string output)
        {
            // Holds every Check message in call order; it is written to the results file on
            // success and on failure alike, so a failed run shows how far it got.
            var checks = new List<string>();
            var memorySamples = new List<object>();
            // The message is added before the condition is tested, so a failing message is always
            // the last entry and the number in the exception is its 1-based position: if the third
            // Check fails, the text starts with "teste 3 falhou". Checks with an empty message
            // still take a position.
            void Check(bool condition, string message)
            {
                checks.Add(message);
                if (!condition) throw new Exception("teste " + checks.Count + " falhou: " + message);
            }
            void Sample(string label) => memorySamples.Add(new { label });
            // True only when the address field is shown, has been laid out with a non-zero width
            // and holds some text; the layout checks use it at several window sizes.
            bool UrlVisible() => address.IsVisible && address.ActualWidth > 0 && address.Text.Length > 0;
            // Both raise the Click event directly on the toolbar buttons, so the same handler a
            // mouse click would reach runs.
            void GoBack() => backButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            void GoForward() => forwardButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Only the PreviewKeyDown routed event is raised on the address field, so key handlers
            // see the key but no text is typed into it.
            void PressKey(Key key) => address.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(address), Environment.TickCount, key)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            });
            // Everything sits in one try, so any exception, including the TimeoutException that
            // WaitAsync throws after its 20 s limit, ends the run in the catch below with exit
            // code 1.
            try
            {
                // The casts fix the expected layout of PasswordInput: its first child is a Grid
                // whose children are the hidden box, the clear-text box and the eye toggle, in
                // that order.
                var input = new PasswordInput("Senha de teste");
                var grid = (Grid)input.Children[0];
                var password = (PasswordBox)grid.Children[0];
                var clear = (TextBox)grid.Children[1];
                var eye = (ToggleButton)grid.Children[2];
                password.Password = "teste1234";
                // Turning the eye on must move the secret into the clear-text box and empty the
                // hidden box, while input.Password still reports it.
                eye.IsChecked = true;
                Check(input.Password == "teste1234" && clear.Visibility == Visibility.Visible && password.Password == "", "");
                clear.Text = "teste5678";
                // Turning the eye off moves the edited clear text back into hidden storage and
                // empties the visible copy, so no plain text stays on screen.
                eye.IsChecked = false;
                Check(input.Password == "teste5678" && clear.Text == "", "");
                input.Clear();
                Check(input.Password == "", "campo de senha pode ser limpo após uso");
                // The input must still have only its Grid child, and the toggle must be back to
                // hidden with the show tooltip.
                Check(input.Children.Count == 1 && eye.ToolTip as string == "Mostrar senha" && eye.IsChecked == false,
                    "password eye stays inside the input and resets to hidden");
                Sample("windows-setup");
                // At 320 by 320 the setup form must wrap rather than scroll sideways; the +1 below
                // allows one device-independent pixel of rounding between content width and
                // viewport.
                Width = 320;
                Height = 320;
                UpdateLayout();
                var setupScroll = (ScrollViewer)content.Content;
                Check(((FrameworkElement)setupScroll.Content).ActualWidth <= setupScroll.ViewportWidth + 1,
                    "formulário cabe na janela estreita sem rolagem horizontal");
                // A positive ScrollableHeight means the form is taller than the window, so
                // vertical scrolling is what keeps every command reachable.
                Check(setupScroll.ScrollableHeight > 0, "formulário estreito permite rolar até todos os comandos");
                Sample("windows-setup-small");
                Width = 1180;
                Height = 780;
                UpdateLayout();
                // The recovery window gets a callback that does nothing, so only its layout at 320
                // by 240 is exercised; it is closed right after the check.
                var recoveryWindow = new RecoveryWindow(remote, _ => Task.CompletedTask);
                recoveryWindow.Owner = this; recoveryWindow.Width = 320; recoveryWindow.Height = 240; recoveryWindow.Show(); recoveryWindow.UpdateLayout();
                var recoveryScroll = (ScrollViewer)recoveryWindow.Content;
                Check(recoveryScroll.ScrollableHeight > 0 && ((FrameworkElement)recoveryScroll.Content).ActualWidth <= recoveryScroll.ViewportWidth + 1, "");
                recoveryWindow.Close();
                // A fresh corporate state with a one-domain allow list is installed before
                // OpenBrowser, so the browser that opens runs under it; the steps below change
                // this policy object in place.
                state = new State { Policy = new Policy { Corporate = true, Allowed = new[] { "example.com" } } };
                await OpenBrowser();
                var core = browser?.CoreWebView2;
                // Without a core none of the browser checks can run, so the run stops here instead
                // of failing at each later step.
                if (core == null) throw new Exception("WebView2 indisponível");
                Check(!core.Settings.AreDevToolsEnabled && !core.Settings.IsWebMessageEnabled && !core.Settings.AreHostObjectsAllowed,
                    "ferramentas e pontes privilegiadas desabilitadas");
                // The extension list is written to extensions.json before the check, so the file
                // exists even when the check fails; any enabled extension must appear in
                // RuntimeExtensions.
                var browserExtensions = await core.Profile.GetBrowserExtensionsAsync();
                File.WriteAllText(Path.Combine(output, "extensions.json"), JsonSerializer.Serialize(browserExtensions.Select(e => new { e.Id, e.Name, e.IsEnabled })));
                Check(browserExtensions.All(e => !e.IsEnabled || RuntimeExtensions.Contains(e.Id)),
                    "nenhuma extensão não autorizada habilitada; componentes Microsoft identificados");
                int allowedRequests = 0, blockedRequests = 0;
                // Counts requests to the allowed test domain and answers every request whose
                // address contains the blocked test host with an empty 403. The fixture's home
                // page loads one image and one script from that host, which is why at least two
                // blocked requests are expected.
                core.WebResourceRequested += (_, e) =>
                {
                    string uri = e.Request.Uri;
                    if (uri.StartsWith("https://example.com/")) allowedRequests++;
                    if (uri.Contains("block.example", StringComparison.OrdinalIgnoreCase))
                    {
                        blockedRequests++;
                        e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                    }
                };
                // Subscribes a one-shot completion handler, runs the action and waits at most 20
                // s; the success flag is ignored, so callers check the resulting state themselves.
                // The handler is removed in finally even when the wait times out.
                async Task NavigateAndWait(Action navigate)
                {
                    var completed = new TaskCompletionSource<bool>();
                    void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e) => completed.TrySetResult(e.IsSuccess);
                    core.NavigationCompleted += Completed;
                    try
                    {
                        navigate();
                        await completed.Task.WaitAsync(TimeSpan.FromSeconds(20));
                    }
                    finally { core.NavigationCompleted -= Completed; }
                }
                var loaded = new TaskCompletionSource<bool>();
                // This handler stays subscribed for the rest of the run, but later completions do
                // nothing because TrySetResult on an already completed source returns false.
                core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                core.Navigate("https://example.com/");
                Check(await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20)), "página permitida carregada com resposta local");
                // The subresource requests can finish after the main navigation, so this polls up
                // to 20 times 100 ms, 2 s in all, until both blocked requests are counted.
                for (int i = 0; i < 20 && blockedRequests < 2; i++) await Task.Delay(100);
                Check(allowedRequests >= 1 && blockedRequests >= 2, "");
                Sample("windows-url-opened");
                // The address field must show exactly the core's current source and actually be
                // rendered.
                Check(address.Text == core.Source && UrlVisible(), "loaded page URL is actually rendered inside the address field");
                // The allow list is widened only for the video-site checks below and narrowed back
                // afterwards.
                state.Policy.Allowed = new[] { "example.com", "youtube.com", "googlevideo.com" };
                var youtubeLoaded = new TaskCompletionSource<bool>();
                void YoutubeLoaded(object? sender, CoreWebView2NavigationCompletedEventArgs e) => youtubeLoaded.TrySetResult(e.IsSuccess);
                core.NavigationCompleted += YoutubeLoaded;
                core.Navigate("https://www.youtube.com/watch?v=fixture");
                // A failed load throws instead of calling Check, so the run stops before the
                // script checks read variables the page never defined.
                if (!await youtubeLoaded.Task.WaitAsync(TimeSpan.FromSeconds(20))) throw new Exception("YouTube fixture failed");
                core.NavigationCompleted -= YoutubeLoaded;
                // Half a second gives the page's scripts and any injected filtering time to run
                // before the DOM is inspected.
                await Task.Delay(500);
                // ExecuteScriptAsync returns the result as JSON, so strings come back quoted, as
                // in the expected "\"none\"", booleans as true or false, and an undefined value as
                // null.
                Check(await core.ExecuteScriptAsync("getComputedStyle(document.getElementById('sponsored')).display") == "\"none\"",
                    "YouTube sponsored containers are hidden by the local filter");
                // The fixture's player object starts with three ad fields and stream data; only
                // the ad fields may be gone, while the stream URL and playability status must
                // still read as the fixture set them.
                Check(await core.ExecuteScriptAsync("!ytInitialPlayerResponse.adPlacements && !ytInitialPlayerResponse.playerAds && !ytInitialPlayerResponse.adSlots && ytInitialPlayerResponse.streamingData.formats[0].url==='main-stream' && ytInitialPlayerResponse.playabilityStatus.status==='OK'") == "true",
                    "explicit initial player ad fields are removed while stream data and access checks remain intact");
                // The page parses two JSON strings itself: the player-like one must lose its ad
                // field, while the ordinary object with an ad-named field must keep it untouched.
                Check(await core.ExecuteScriptAsync("!parsedPlayer.adPlacements && parsedPlayer.streamingData.formats[0]===1 && ordinary.adSlots[0]===1 && ordinary.content==='ordinary'") == "true",
                    "parsed player ad data is filtered while unrelated JSON is preserved");
                // The fixture's skip button counts its clicks in the body dataset and removes
                // itself, so "1" means exactly one click.
                Check(await core.ExecuteScriptAsync("document.body.dataset.skips") == "\"1\"", "available native YouTube skip button is clicked once");
                Check(await core.ExecuteScriptAsync("document.getElementById('main-video').currentTime===0 && document.getElementById('main-video').playbackRate===1 && getComputedStyle(document.getElementById('organic')).display!=='none'") == "true",
                    "normal video time rate and organic content are preserved");
                // The fixture would answer this ad statistics path with 200, so the expected 403
                // shows a different handler refused the request while the page itself still
                // loaded.
                Check(await core.ExecuteScriptAsync("document.body.dataset.adStatus") == "\"403\"",
                    "first-party YouTube ad request is blocked without blocking its document");
                // A sponsored element added after load, as a single-page app would, must be hidden
                // too; 300 ms gives the filtering time to notice it.
                await core.ExecuteScriptAsync("const card=document.createElement('ytd-ad-slot-renderer');card.id='spa-sponsored';document.body.appendChild(card)");
                await Task.Delay(300);
                Check(await core.ExecuteScriptAsync("getComputedStyle(document.getElementById('spa-sponsored')).display") == "\"none\"",
                    "dynamic sponsored elements are filtered after SPA updates");
                // Back to the single allowed domain, and the next load must not carry the filter
                // element the video-site filter would add.
                state.Policy.Allowed = new[] { "example.com" };
                var restoreFixture = new TaskCompletionSource<bool>();
                void FixtureRestored(object? sender, CoreWebView2NavigationCompletedEventArgs e) => restoreFixture.TrySetResult(e.IsSuccess);
                core.NavigationCompleted += FixtureRestored;
                core.Navigate("https://example.com/");
                if (!await restoreFixture.Task.WaitAsync(TimeSpan.FromSeconds(20))) throw new Exception("Fixture restore failed");
                core.NavigationCompleted -= FixtureRestored;
                Check(await core.ExecuteScriptAsync("document.getElementById('browser-seguro-ad-filter')===null") == "true",
                    "YouTube cosmetic script does not activate on other sites");
                var reloaded = new TaskCompletionSource<bool>();
                void PageReloaded(object? sender, CoreWebView2NavigationCompletedEventArgs e) => reloaded.TrySetResult(e.IsSuccess);
                core.NavigationCompleted += PageReloaded;
                // The blocked count is captured before the toolbar reload so the poll below can
                // see new blocked requests made by the reloaded page.
                int blockedBeforeReload = blockedRequests;
                Descendants(root).OfType<Button>().Single(b => b.ToolTip as string == "Atualizar página").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                bool reloadedOk = await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
                // An ordinary reload of an allowed page must leave no block state and no status
                // text, even though its subresources are refused again.
                Check(reloadedOk && !SiteBlocked && status.Text.Length == 0, "reload of an allowed page does not show a blocked request warning");
                core.NavigationCompleted -= PageReloaded;
                // Polls up to 2 s for at least one more blocked request after the reload.
                for (int i = 0; i < 20 && blockedRequests <= blockedBeforeReload; i++) await Task.Delay(100);
                Check(blockedRequests > blockedBeforeReload, "silent background filtering remains active after reload");
                // Three navigations check the toolbar history buttons: after a second page only
                // back is enabled, back enables forward, and forward at the end of history
                // disables it again.
                await NavigateAndWait(() => core.Navigate("https://example.com/second"));
                Check(backButton.IsEnabled && !forwardButton.IsEnabled, "back becomes available after opening a second page");
                await NavigateAndWait(GoBack);
                Check(core.Source == "https://example.com/" && forwardButton.IsEnabled, "back arrow restores the previous page and enables forward");
                await NavigateAndWait(GoForward);
                Check(core.Source == "https://example.com/second" && !forwardButton.IsEnabled, "forward arrow restores the next page and disables at end of history");
                // The window draws its own chrome: no system caption and the custom header
                // collapsed while the browser is shown.
                Check(WindowStyle == WindowStyle.None && windowHeader.Visibility == Visibility.Collapsed, "");
                WindowState = WindowState.Maximized;
                await Task.Delay(100);
                UpdateLayout();
                Button closeButton = Descendants(root).OfType<Button>().First(b => b.ToolTip as string == "Fechar janela");
                Rect monitor = ResponsiveWindow.MonitorBounds(this, false);
                // PointToScreen gives device pixels; TransformFromDevice converts them to
                // device-independent units, so at 150% scaling a screen X of 1500 becomes 1000
                // before it is compared with the monitor rectangle.
                Matrix fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
                Point closePosition = fromDevice.Transform(closeButton.PointToScreen(new Point()));
                // When maximized, the close button must start inside the monitor and end no more
                // than one unit past its right edge.
                Check(closePosition.X >= monitor.Left && closePosition.Y >= monitor.Top && closePosition.X + closeButton.ActualWidth <= monitor.Right + 1, "");
                Sample("windows-browser-maximized");
                WindowState = WindowState.Normal;
                UpdateLayout();
                // Maximizing and restoring must keep the very same core object, not a rebuilt one.
                Check(browser.CoreWebView2 == core, "maximizar e restaurar preserva a página");
                // An input with an unsent value and a dataset mark exist only in the live DOM, so
                // they survive the lock and unlock below only if the page is not reloaded.
                await core.ExecuteScriptAsync("document.body.innerHTML+='<input id=retained-form value=unsent>';document.body.dataset.retained='kept'");
                int tabCount = tabs.Count;
                // The lock must cover the existing view with the gate overlay while keeping the
                // same core and tab count; OpenBrowser is then used to unlock.
                Lock();
                Check(sessionLocked && browser?.CoreWebView2 == core && tabs.Count == tabCount && gateOverlay?.Visibility == Visibility.Visible,
                    "manual lock covers the same live browser and preserves tabs");
                await OpenBrowser();
                Check(await core.ExecuteScriptAsync("document.getElementById('retained-form').value==='unsent' && document.body.dataset.retained==='kept'") == "true",
                    "unlock restores the actual unsent form and document without a reload");
                // The guard script is built from a separate policy object and run directly in the
                // page, so this checks the page-side copy, paste and watermark behavior without
                // changing state.Policy.
                await core.ExecuteScriptAsync(EnterpriseGuard.Script(new Policy
                {
                    DlpClipboardDomains = new[] { "example.com" },
                    DlpPrintDomains = new[] { "example.com" },
                    SensitiveDomains = new[] { "example.com" }
                }));
                // dispatchEvent returns false when a listener called preventDefault on a
                // cancelable event, so two false results mean both copy and paste were cancelled.
                Check(await core.ExecuteScriptAsync("!document.dispatchEvent(new Event('copy',{bubbles:true,cancelable:true})) && !document.dispatchEvent(new Event('paste',{bubbles:true,cancelable:true}))") == "true",
                    "DLP cancels copy and paste without reading clipboard content");
                Check(await core.ExecuteScriptAsync("document.documentElement.textContent.includes('CONFIDENCIAL · Browser Seguro')") == "true",
                    "sensitive document displays confidentiality watermark");
                // The upload rule is set on state.Policy, not in the page, so the 403 for this
                // POST must come from request interception outside the page; the rule is cleared
                // again after the check.
                state.Policy.DlpUploadDomains = new[] { "example.com" };
                await core.ExecuteScriptAsync("fetch('https://example.com/dlp-check',{method:'POST',body:'synthetic'}).then(r=>document.body.dataset.dlpStatus=r.status)");
                // Polls up to 50 times 50 ms, 2.5 s, while the status reads back as null, meaning
                // the fetch has not settled yet.
                for (int i = 0; i < 50 && await core.ExecuteScriptAsync("document.body.dataset.dlpStatus") == "null"; i++) await Task.Delay(50);
                Check(await core.ExecuteScriptAsync("document.body.dataset.dlpStatus") == "\"403\"",
                    "native request interception blocks protected POST before data leaves the browser");
                state.Policy.DlpUploadDomains = Array.Empty<string>();
                string beforeFavorite = core.Source;
                // Any earlier favorite for this page is removed first, so the star press below
                // always adds rather than removes.
                library.Favorites.RemoveAll(p => p.Url == beforeFavorite);
                RefreshFavorites();
                ToggleFavorite();
                Check(IsCurrentFavorite() && core.Source == beforeFavorite, "address star saves actual current page without navigation");
                ToggleFavoritesBar();
                Check(favoritesBar?.Visibility == Visibility.Visible && library.Preferences.ShowFavoritesBar, "menu toggle shows favorites bar and saves preference");
                // A favorite on a domain outside the allow list is added to prove the bar leaves
                // it out, and removed right after the check.
                library.Favorites.Add(new PageEntry("https://denied.example/", "Hidden denied favorite", "", DateTimeOffset.Now));
                RefreshFavorites();
                Check(!Descendants(favoritesBar).OfType<Button>().Any(b => b.ToolTip as string == "https://denied.example/"),
                    "favorites bar excludes destinations blocked by policy");
                library.Favorites.RemoveAll(p => p.Url == "https://denied.example/");
                // The second star press and second bar toggle must undo the first pair: bookmark
                // gone, bar collapsed.
                ToggleFavorite();
                ToggleFavoritesBar();
                Check(!IsCurrentFavorite() && favoritesBar?.Visibility == Visibility.Collapsed, "second star press removes bookmark and bar can be hidden");
                Check(Descendants(root).OfType<Button>().Any(b => b.ToolTip as string == "Alternar Pessoal / Trabalho"),
                    "profile selector is available in the top browser toolbar");
                // The address field's right padding reserves room for the extra button: 48 when it
                // is collapsed and 138 when the suggestions are open, 90 more.
                Button aiButton = Descendants(root).OfType<Button>().Single(b => b.ToolTip as string == "Modo IA · Gemini");
                addressSuggestions.Close();
                UpdateLayout();
                Check(aiButton.Visibility == Visibility.Collapsed && address.Padding.Right == 48, "AI button is hidden while address suggestions are closed");
                // History is allowed and a recent entry with a query string is inserted at the
                // top, so focusing the address can list it.
                state.Policy.AllowHistory = true;
                library.History.Insert(0, new PageEntry("https://example.com/private?secret=token", "Recent", "", DateTimeOffset.Now));
                address.Focus();
                // Refresh(true) is the focus-style refresh; the check requires the list to open
                // while the same core stays in place.
                addressSuggestions.Refresh(true);
                await Task.Delay(100);
                Check(addressSuggestions.IsOpen && browser?.CoreWebView2 == core, "focus shows authorized recents without navigating or replacing the page");
                Check(aiButton.IsVisible && address.Padding.Right == 138, "AI button appears only with the expanded address dropdown");
                addressSuggestions.Close();
                // The caret is put at position 3 first, so a full selection after the click proves
                // the click selected everything; the second identical click must not do it again.
                address.Select(3, 0);
                address.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                {
                    RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent,
                    Source = address
                });
                Check(addressSuggestions.IsOpen && address.SelectionStart == 0 && address.SelectionLength == address.Text.Length,
                    "first address click opens recents and selects full URL even when field retained focus");
                address.Select(3, 0);
                address.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                {
                    RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent,
                    Source = address
                });
                Check(address.SelectionLength != address.Text.Length, "subsequent address click permits positioning cursor without selecting everything again");
                // A second recent entry on its own host is added at the end, and its row is then
                // found and clicked.
                library.History.Add(new PageEntry("https://recent.example.com/private?secret=token", "Second recent", "", DateTimeOffset.Now));
                addressSuggestions.Refresh(true);
                await Task.Delay(100);
                // The suggestion list is searched through every presentation source, since a
                // popup's content can live in a separate visual root from the window; rows are the
                // items tagged with a SiteSuggestion.
                ListBoxItem[] suggestionRows = PresentationSource.CurrentSources.Cast<PresentationSource>()
                    .Select(source => source.RootVisual).OfType<DependencyObject>().SelectMany(Descendants)
                    .OfType<ListBoxItem>().Where(item => item.Tag is SiteSuggestion).ToArray();
                ListBoxItem recentRow = suggestionRows.Single(item => ((SiteSuggestion)item.Tag).Host == "recent.example.com");
                ((ListBox)ItemsControl.ItemsControlFromItemContainer(recentRow)).SelectedIndex = 0;
                var clickedRecent = new TaskCompletionSource<bool>();
                void RecentOpened(object? sender, CoreWebView2NavigationCompletedEventArgs e) => clickedRecent.TrySetResult(e.IsSuccess);
                core.NavigationCompleted += RecentOpened;
                TextBlock recentLabel = Descendants(recentRow).OfType<TextBlock>().First();
                // The label inside the row receives PreviewMouseDown, the event the list is
                // expected to act on; the check requires exactly the host's root page to open, not
                // the stored path with its query, and the list to close.
                recentLabel.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                {
                    RoutedEvent = Mouse.PreviewMouseDownEvent,
                    Source = recentLabel
                });
                bool recentOpened = await clickedRecent.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Check(recentOpened && core.Source == "https://recent.example.com/" && !addressSuggestions.IsOpen && aiButton.Visibility == Visibility.Collapsed,
                    "mouse press opens the actual recent row exactly once and collapses search");
                Check(UrlVisible(), "clicked recent keeps URL text visible after collapsing the AI button");
                Sample("windows-url-after-recent");
                // At each of three sizes the address text must stay visible both with the
                // suggestions expanded and after they close.
                foreach (var size in new[] { (width: 320.0, height: 240.0), (width: 480.0, height: 320.0), (width: 1180.0, height: 780.0) })
                {
                    Width = size.width;
                    Height = size.height;
                    UpdateLayout();
                    address.Focus();
                    addressSuggestions.Refresh(true);
                    await Task.Delay(50);
                    bool expandedVisible = UrlVisible();
                    addressSuggestions.Close();
                    UpdateLayout();
                    Check(expandedVisible && UrlVisible(), $"URL text stays visible with search expanded and collapsed at {size.width}x{size.height}");
                    Sample($"windows-url-visible-{size.width}");
                }
                core.NavigationCompleted -= RecentOpened;
                addressSuggestions.Close();
                // History is cleared and disabled, so the typed suggestions below can only come
                // from the allow list.
                library.History.Clear();
                state.Policy.AllowHistory = false;
                Activate();
                address.Focus();
                // With "exam" typed, Refresh(false) is the typing refresh; Escape must close it,
                // then Down and Enter must pick the first suggestion, which puts the approved
                // site's origin in the field.
                address.Text = "exam";
                addressSuggestions.Refresh(false);
                await Task.Delay(100);
                Check(addressSuggestions.IsOpen && browser?.CoreWebView2 == core, "address suggestions open without replacing the page");
                PressKey(Key.Escape);
                Check(!addressSuggestions.IsOpen, "Escape closes address suggestions");
                addressSuggestions.Refresh(false);
                PressKey(Key.Down);
                PressKey(Key.Enter);
                Check(!addressSuggestions.IsOpen && address.Text == "https://example.com", "keyboard selection navigates to an approved site");
                // Zoom requests outside the range are clamped: 0.1 becomes 0.5 and 9 becomes 2;
                // the last call puts zoom back to 1.
                SetZoom(0.1);
                Check(browser.ZoomFactor == 0.5, "zoom respeita limite mínimo");
                SetZoom(9);
                Check(browser.ZoomFactor == 2, "zoom respeita limite máximo");
                SetZoom(1);
                // Window state and size are saved so leaving full screen must restore all three
                // and keep the same core.
                WindowState previousState = WindowState;
                double previousWidth = Width, previousHeight = Height;
                ToggleFullScreen();
                Check(fullScreen && ResizeMode == ResizeMode.NoResize, "menu entra em tela cheia sem recriar o navegador");
                ToggleFullScreen();
                Check(!fullScreen && WindowState == previousState && Width == previousWidth && Height == previousHeight && browser.CoreWebView2 == core, "");
                // The find session runs with the built-in dialog suppressed and only its match
                // count is read; the fixture page's text contains the search term.
                CoreWebView2FindOptions findOptions = core.Environment.CreateFindOptions();
                findOptions.FindTerm = "Teste";
                findOptions.SuppressDefaultFindDialog = true;
                await core.Find.StartAsync(findOptions);
                Check(core.Find.MatchCount > 0, "busca nativa encontra texto sem habilitar ponte de scripts");
                core.Find.Stop();
                // The first button that owns a ContextMenu is taken as the options menu; the menu
                // is opened so its items exist in the tree.
                ContextMenu corporate = (from button in Descendants(root).OfType<Button>() select button.ContextMenu).First(m => m != null);
                corporate.IsOpen = true;
                await Task.Delay(100);
                // Item headers are either plain strings or TextBlocks, so both forms are compared
                // with the expected label.
                MenuItem MenuEntry(string header) =>
                    Descendants(corporate).OfType<MenuItem>().Single(i => (i.Header is TextBlock h ? h.Text : i.Header as string) == header);
                // Under the corporate policy at this point, with history disabled a few steps
                // earlier, print, save, incognito, passwords and history must be disabled while
                // find, copy address and new tab stay enabled.
                Check(!MenuEntry("Imprimir…").IsEnabled && !MenuEntry("Salvar página como…").IsEnabled, "");
                Check(MenuEntry("Localizar nesta página").IsEnabled && MenuEntry("Copiar endereço").IsEnabled, "");
                Check(MenuEntry("Nova guia").IsEnabled && !MenuEntry("Entrar / sair do modo anônimo").IsEnabled &&
                    !MenuEntry("Senhas e preenchimento automático").IsEnabled && !MenuEntry("Histórico").IsEnabled, "");
                corporate.IsOpen = false;
                // Process snapshots are written before minimizing, while minimized and after
                // restoring, giving three memory files to compare.
                await SimulateMemoryStateAsync("active", core.Environment);
                WindowState = WindowState.Minimized;
                // One second after minimizing the core must be at the low memory target, and back
                // at normal after restoring and activating.
                await Task.Delay(1000);
                Check(core.MemoryUsageTargetLevel == CoreWebView2MemoryUsageTargetLevel.Low, "minimizar ativa a meta de memória reduzida");
                await SimulateMemoryStateAsync("minimized", core.Environment);
                WindowState = WindowState.Normal;
                Activate();
                Check(core.MemoryUsageTargetLevel == CoreWebView2MemoryUsageTargetLevel.Normal && browser.CoreWebView2 == core, "");
                await SimulateMemoryStateAsync("restored", core.Environment);
                // Earlier refused third-party requests must not have turned the allowed site into
                // a blocked one.
                Check(!SiteBlocked, "recursos de terceiros bloqueados não substituem o site permitido");
                address.Text = "https://outside.invalid/private?confidential=1";
                NavigateAddress();
                // A forbidden address typed and submitted must hide the browser and leave no trace
                // of that address in the field or title.
                Check(SiteBlocked && browser.Visibility == Visibility.Hidden && address.Text == "" && Title == "Browser Seguro", "");
                // The block screen's child is a ScrollViewer whose content is the message
                // TextBlock; the check compares its exact text.
                var policyLabel = (TextBlock)((ScrollViewer)policyBlockScreen.Child).Content;
                Check(policyLabel.Text == "Este site foi bloqueado pela política de segurança da empresa",
                    "tela de bloqueio contém a frase exata solicitada");
                Sample("windows-policy-blocked");
                // This completion handler is never removed; later completions do nothing to the
                // already finished source.
                var restored = new TaskCompletionSource<bool>();
                core.NavigationCompleted += (_, _) => restored.TrySetResult(true);
                core.Navigate("https://example.com/restored");
                await restored.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Check(!SiteBlocked && browser.Visibility == Visibility.Visible, "");
                // The fixture answers this path with a redirect to a forbidden host; the loop
                // waits up to 3 s for the block state, which must again leave no address text.
                core.Navigate("https://example.com/redirect-blocked");
                for (int i = 0; i < 30 && !SiteBlocked; i++) await Task.Delay(100);
                Check(SiteBlocked && browser.Visibility == Visibility.Hidden && address.Text == "",
                    "redirecionamento para site proibido mostra bloqueio sem dados");
                // This handler cancels the download it knows as blocked and, for the allowed one,
                // sets the target file to testDownloadPath and marks the event handled; it reads
                // that field when the event fires.
                bool canceledDownload = false;
                bool allowedDownload = false;
                core.DownloadStarting += (_, e) =>
                {
                    if (e.DownloadOperation.Uri == "https://example.com/download-blocked")
                    {
                        e.Cancel = true;
                        canceledDownload = true;
                    }
                    if (e.DownloadOperation.Uri == "https://example.com/download-allowed")
                    {
                        // testDownloadPath must be set before the allowed download starts; it is
                        // assigned a few lines below, before the navigation that triggers it.
                        e.ResultFilePath = testDownloadPath;
                        e.Handled = true;
                        allowedDownload = true;
                    }
                };
                core.Navigate("https://example.com/download-blocked");
                for (int i = 0; i < 40 && !canceledDownload; i++) await Task.Delay(100);
                Check(canceledDownload, "política bloqueia download antes de salvar arquivo");
                // Downloads are allowed only for this step: any old file is deleted first, and the
                // loop waits up to 6 s until the file exists and the downloads list is empty.
                state.Policy.BlockDownloads = false;
                testDownloadPath = Path.Combine(output, "synthetic-download.txt");
                if (File.Exists(testDownloadPath)) File.Delete(testDownloadPath);
                core.Navigate("https://example.com/download-allowed");
                for (int i = 0; i < 60 && (!File.Exists(testDownloadPath) || downloads.Count != 0); i++) await Task.Delay(100);
                Check(allowedDownload && File.Exists(testDownloadPath) &&
                    File.ReadAllText(testDownloadPath) == "synthetic-policy-download", "");
                // Download blocking and the test path are put back so later steps see the
                // corporate setting again.
                state.Policy.BlockDownloads = true;
                testDownloadPath = null;
                Sample("windows-browser");
                // At 700 wide the address must stay at least 200 wide and no more than 40 high,
                // meaning one compact line.
                Width = 700;
                UpdateLayout();
                Check(address.ActualWidth >= 200, "barra mantém campo de endereço utilizável em janela compacta");
                Check(address.ActualHeight <= 40, "barra usa campo compacto em uma única linha");
                var optionsMenu = (from button in Descendants(root).OfType<Button>() select button.ContextMenu).First(m => m != null);
                optionsMenu.IsOpen = true;
                await Task.Delay(100);
                optionsMenu.UpdateLayout();
                // The menu is rendered at 96 DPI with its size rounded up, so a width such as
                // 243.4 gives a 244-pixel image and nothing is cut off.
                var menuBitmap = new RenderTargetBitmap((int)Math.Ceiling(optionsMenu.ActualWidth), (int)Math.Ceiling(optionsMenu.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                menuBitmap.Render(optionsMenu);
                var menuEncoder = new PngBitmapEncoder(); menuEncoder.Frames.Add(BitmapFrame.Create(menuBitmap));
                using (var image = File.Create(Path.Combine(output, "windows-options-menu.png"))) menuEncoder.Save(image);
                optionsMenu.IsOpen = false;
                Sample("windows-browser-compact");
                Width = 1180;
                UpdateLayout();
                // Each supported size must keep the new tab and profile buttons visible, the
                // navigation buttons in order, the address reachable and the page with height on
                // the same core.
                var supportedLayouts = new[] { (width: 320.0, height: 240.0), (width: 480.0, height: 320.0), (width: 800.0, height: 600.0), (width: 1180.0, height: 780.0) };
                foreach (var size in supportedLayouts)
                {
                    Width = size.width;
                    Height = size.height;
                    UpdateLayout();
                    Check(Descendants(root).OfType<Button>().Where(b => (b.ToolTip as string) is "Nova guia" or "Perfil do Browser Seguro").Count(b => b.IsVisible) == 2,
                        "new tab and profile buttons remain visible at " + size.width + "x" + size.height);
                    var reload = Descendants(root).OfType<Button>().Single(b => b.ToolTip as string == "Atualizar página");
                    var home = Descendants(root).OfType<Button>().Single(b => b.ToolTip as string == "Página inicial");
                    // Each button's left edge must be at or past the previous one's right edge,
                    // which fixes the order back, forward, reload, home from left to right.
                    Check(new[] { home, backButton, forwardButton, reload }.All(b => b.IsEnabled) &&
                        home.TranslatePoint(new Point(), root).X >= reload.TranslatePoint(new Point(), root).X + reload.ActualWidth &&
                        forwardButton.TranslatePoint(new Point(), root).X >= backButton.TranslatePoint(new Point(), root).X + backButton.ActualWidth &&
                        reload.TranslatePoint(new Point(), root).X >= forwardButton.TranslatePoint(new Point(), root).X + forwardButton.ActualWidth,
                        "back forward reload and home stay ordered at top left in " + size.width + "x" + size.height);
                    var urlPosition = address.TranslatePoint(new Point(), root);
                    // The address must be at least 160 wide and lie fully inside the root, with
                    // one unit of rounding allowed at the right.
                    Check(address.ActualWidth >= 160 && urlPosition.X >= 0 && urlPosition.X + address.ActualWidth <= root.ActualWidth + 1,
                        "endereço acessível em " + size.width + "x" + size.height);
                    Check(browser.ActualHeight > 0 && browser.CoreWebView2 == core,
                        "página preservada e visível em " + size.width + "x" + size.height);
                    Sample("windows-browser-" + size.width + "x" + size.height);
                }
                // Activating another owned window must not lock the session or replace the core.
                var otherWindow = new Window { Title = "Teste de alternância", Width = 260, Height = 100 };
                otherWindow.Owner = this;
                otherWindow.Show();
                otherWindow.Activate();
                await Task.Delay(150);
                Check(browser?.CoreWebView2 == core, "trocar de janela não bloqueia a sessão");
                otherWindow.Close(); Activate();
                lastNativeInput = NativeActivity.LastInputTick();
                // History, password saving and autofill are allowed so the page visit, login and
                // favorite below all reach the saved library.
                state.Policy.AllowHistory = true;
                state.Policy.AllowPasswordSaving = true;
                state.Policy.AllowAutofill = true;
                RecordPage("https://example.com/library", "Página protegida");
                library.Logins.Add(new SiteLogin("https://example.com", "synthetic-user", "synthetic-password-secret"));
                library.Favorites.Add(new PageEntry("https://example.com/library", "Favorito protegido", "Trabalho", DateTimeOffset.Now));
                SaveLibrary();
                // The saved bytes, read as UTF-8, must not contain the password; Vault.Transform
                // with false is then the step that turns them back into JSON.
                var savedLibrary = File.ReadAllBytes(LibraryFile);
                Check(!Encoding.UTF8.GetString(savedLibrary).Contains("synthetic-password-secret"), "biblioteca não grava senha em texto simples");
                var loadedLibrary = JsonSerializer.Deserialize<BrowserLibrary>(Vault.Transform(savedLibrary, false));
                // The round trip must bring back one history entry, the exact password and the
                // favorite's group.
                Check(loadedLibrary.History.Count == 1 && loadedLibrary.Logins.Single().Password == "synthetic-password-secret" &&
                    loadedLibrary.Favorites.Single().Group == "Trabalho", "");
                state.Policy.AllowHistory = false;
                state.Policy.AllowPasswordSaving = false;
                // Applying the stricter policy must drop history and logins but keep the favorite,
                // and the result is saved.
                library.Apply(state.Policy);
                SaveLibrary();
                Check(library.History.Count == 0 && library.Logins.Count == 0 && library.Favorites.Count == 1, "");
                // The form posts to the same origin and has one text and one password field, the
                // shape the fill script accepts.
                const string fillScript =
                    "document.body.innerHTML='<form action=\"https://example.com/login\"><input type=text><input type=password></form>';";
                await core.ExecuteScriptAsync(fillScript);
                // User and password contain a quote and a backslash, plus a non-ASCII letter, so a
                // fill that escaped them wrongly would break the script or change the values.
                var filler = new SiteLogin("https://example.com", "u\"\\", "p\"\\ç");
                var filled = await core.ExecuteScriptAsync(FillScript(filler));
                Check(filled == "true", "preenchimento funciona no formulário da origem exata com caracteres especiais");
                var fields = await core.ExecuteScriptAsync("JSON.stringify([...document.querySelectorAll('input')].map(e=>e.value))");
                // The page returns a JSON string, and ExecuteScriptAsync encodes that string as
                // JSON again, so it is decoded twice: first to a string, then to the array of
                // field values.
                var values = JsonSerializer.Deserialize<string[]>(JsonSerializer.Deserialize<string>(fields));
                Check(values.SequenceEqual(new[] { filler.User, filler.Password }), "preenchimento preserva credenciais sem executar caracteres como código");
                // The with expression copies the login and changes only the origin, so the fill
                // must refuse it; the next two variants keep the origin but change the form's
                // target or add a second password field.
                var foreign = filler with { Origin = "https://outside.invalid" };
                var foreignResult = await core.ExecuteScriptAsync(FillScript(foreign));
                Check(foreignResult == "false", "preenchimento recusa origem diferente");
                await core.ExecuteScriptAsync("document.querySelector('form').action='https://outside.invalid/login';");
                Check(await core.ExecuteScriptAsync(FillScript(filler)) == "false", "preenchimento recusa formulário com destino externo");
                await core.ExecuteScriptAsync(fillScript + "document.querySelector('form').appendChild(document.createElement('input')).type='password';");
                Check(await core.ExecuteScriptAsync(FillScript(filler)) == "false", "preenchimento recusa formulário ambíguo com duas senhas");
                // Activity is set 899 s in the past, one second short of 15 minutes, so the idle
                // check must keep the session open.
                activity.Reset(Environment.TickCount64 - (15 * 60 - 1) * 1000L);
                CheckIdle();
                Check(browser != null, "sessão permanece aberta antes de quinze minutos");
                bool insecureCanceled = false;
                core.NavigationStarting += (_, e) => { if (e.Uri.StartsWith("http://")) { e.Cancel = true; insecureCanceled = true; } };
                core.Navigate("http://example.com/"); await Task.Delay(300);
                Check(insecureCanceled, "navegação HTTP cancelada");
                // Now activity is exactly 900 s old, and the idle check must lock: same core,
                // browser hidden, tabs kept.
                activity.Reset(Environment.TickCount64 - 15 * 60 * 1000L);
                lastNativeInput = NativeActivity.LastInputTick();
                CheckIdle();
                Check(browser?.CoreWebView2 == core &&
                    sessionLocked && browser.Visibility == Visibility.Hidden && tabs.Count > 0, "");
                await OpenBrowser();
                Check(browser?.CoreWebView2 != null, "reabertura após bloqueio");
                // Incognito with history allowed: the reopened core must use an InPrivate profile,
                // and recording a page must still add nothing to history.
                state.Policy.AllowIncognito = true;
                state.Policy.AllowHistory = true;
                incognito = true;
                await OpenBrowser();
                Check(browser.CoreWebView2.Profile.IsInPrivateModeEnabled, "sessão anônima usa perfil InPrivate nativo do WebView2");
                RecordPage("https://example.com/private", "Página privada");
                Check(library.History.Count == 0 && !ActivePolicy.Allows("https://outside.invalid"), "");
                // NewTab is not awaited, so the loop polls up to 100 times 100 ms, 10 s, until the
                // new view has its core; it must differ from the first tab's core.
                CoreWebView2 primaryTab = browser.CoreWebView2;
                NewTab();
                for (int i = 0; i < 100 && (browser?.CoreWebView2 is null); i++) await Task.Delay(100);
                Check(tabs.Count == 2 && activeTab == 1 && browser?.CoreWebView2 is not null &&
                    !ReferenceEquals(browser.CoreWebView2, primaryTab), "");
                Check(browser.CoreWebView2.Profile.IsInPrivateModeEnabled && library.History.Count == 0, "");
                CoreWebView2 secondaryTab = browser.CoreWebView2;
                // With two tabs and the second active, closing tab 0 only moves activeTab from 1
                // to 0; no new view is opened, so the second tab's core must still be the live
                // one.
                await CloseTab(0);
                Check(tabs.Count == 1 && activeTab == 0 && ReferenceEquals(browser.CoreWebView2, secondaryTab),
                    "closing an inactive tab preserves the active WebView");
                int ownedWindowsBeforeTabAdd = OwnedWindows.Count;
                // The tab strip's plus button must add a tab in this window; the loop waits until
                // a core other than the previous one appears.
                Descendants(root).OfType<Button>().Single(b => b.ToolTip as string == "Nova guia").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                for (int i = 0; i < 100 && (browser?.CoreWebView2 is null || ReferenceEquals(browser.CoreWebView2, secondaryTab)); i++) await Task.Delay(100);
                Check(tabs.Count == 2 && activeTab == 1 && browser?.CoreWebView2 is not null &&
                    OwnedWindows.Count == ownedWindowsBeforeTabAdd,
                    "tab strip plus creates a tab within the current window");
                // Switching from tab 1 to tab 0 must keep both tabs and leave a live core.
                await ActivateTab(0, false);
                Check(activeTab == 0 && browser?.CoreWebView2 is not null && tabs.Count == 2,
                    "tab strip can activate an existing tab");
                // With tab 0 active, closing tab 1 leaves one tab; closing that last tab then adds
                // a blank one with an empty address and opens a view for it.
                await CloseTab(1);
                await CloseTab(0);
                Check(tabs.Count == 1 && activeTab == 0 && tabs[0].Url == "" && browser?.CoreWebView2 is not null,
                    "closing the final tab leaves a fresh blank tab");
                // Two quick calls from one tab give three tabs, and the last one must be active
                // with an InPrivate core.
                NewTab();
                NewTab();
                for (int i = 0; i < 100 && (browser?.CoreWebView2 is null); i++) await Task.Delay(100);
                Check(tabs.Count == 3 && activeTab == 2 && browser?.CoreWebView2 is not null && browser.CoreWebView2.Profile.IsInPrivateModeEnabled,
                    "rapid new tab requests leave the latest tab active without losing the session");
                Sample("windows-tab-strip");

                // The blank tab hides the web view and shows the native new-tab surface instead.
                Check(browser.Visibility == Visibility.Hidden && newTabSurface.IsVisible, "blank tab displays the native customizable background");
                // A solid color must become the surface's SolidColorBrush without touching the web
                // view.
                library.Preferences.BackgroundColor = "#202124";
                ApplyAppearance(); UpdateLayout();
                Check(((SolidColorBrush)newTabSurface.Background).Color ==
                    (Color)ColorConverter.ConvertFromString("#202124"), "solid background applies without replacing the WebView");
                // A 200 by 200 image is drawn locally and stored as base64 PNG in the preferences,
                // so the wallpaper check needs no file or network; color and image are reset after
                // it.
                var generated = new DrawingVisual();
                using (var context = generated.RenderOpen()) context.DrawRectangle(Brushes.DarkSlateBlue, null, new Rect(0, 0, 200, 200));
                RenderTargetBitmap generatedBitmap = new(200, 200, 96, 96, PixelFormats.Pbgra32);
                generatedBitmap.Render(generated); PngBitmapEncoder generatedEncoder = new(); generatedEncoder.Frames.Add(BitmapFrame.Create(generatedBitmap));
                using (MemoryStream generatedStream = new()) { generatedEncoder.Save(generatedStream); library.Preferences.BackgroundImage = Convert.ToBase64String(generatedStream.ToArray()); }
                ApplyAppearance();
                UpdateLayout();
                Check(newTabSurface.Background is ImageBrush && browser.CoreWebView2 is not null,
                    "local wallpaper applies to the blank tab without navigating externally");
                Sample("windows-personalized-new-tab");
                library.Preferences.BackgroundImage = ""; library.Preferences.BackgroundColor = "#0E1727"; ApplyAppearance();
                // Waits up to 200 times 50 ms, 10 s, for the suggestion list object to exist
                // before the settings steps.
                for (int i = 0; i < 200 && addressSuggestions == null; i++) await Task.Delay(50);
                int ownedWindowsBeforeSettings = OwnedWindows.Count;
                CoreWebView2 preservedSettingsCore = browser.CoreWebView2;
                var settingsLoaded = new TaskCompletionSource<bool>();
                // This handler answers every request it sees on that core with the same synthetic
                // page, so the navigation below loads without a fixture entry; it stays attached
                // for the rest of the run.
                preservedSettingsCore.WebResourceRequested += (_, e) =>
                {
                    e.Response = preservedSettingsCore.Environment.CreateWebResourceResponse(
                        new MemoryStream(Encoding.UTF8.GetBytes("<!doctype html><body>Configurações sintéticas</body>")), 200, "OK", "Content-Type: text/html; charset=utf-8");
                };
                preservedSettingsCore.NavigationCompleted += (_, e) => settingsLoaded.TrySetResult(e.IsSuccess);
                preservedSettingsCore.Navigate("https://example.com/settings-fixture");
                if (!await settingsLoaded.Task.WaitAsync(TimeSpan.FromSeconds(20))) throw new Exception("Settings fixture failed");
                await preservedSettingsCore.ExecuteScriptAsync("document.body.dataset.settingsPreserved='kept';");

                // Settings must open inside the window, hiding the browser, and a second
                // ShowSettings must reuse the same embedded view instead of adding another.
                ShowSettings();
                var embedded = embeddedSettings;
                UpdateLayout();
                Check(OwnedWindows.Count == ownedWindowsBeforeSettings && browser.Visibility == Visibility.Hidden,
                    "settings are embedded without opening another window");
                ShowSettings();
                Check(ReferenceEquals(embeddedSettings, embedded) &&
                    browserViewport.Children.OfType<ManagedSettingsView>().Count() == 1, "reopening settings reuses the current embedded page");
                // Each of the 14 categories must render at least three children in its page.
                foreach (var category in new[] { "Preenchimento automático e senhas", "Privacidade e segurança", "Desempenho", "Inovações de IA",
                    "Aparência", "Mecanismo de pesquisa", "Navegador padrão", "Inicialização", "Idiomas", "Downloads", "Acessibilidade", "Sistema",
                    "Redefinir configurações", "Extensões" })
                {
                    embedded.Select(category); embedded.UpdateLayout();
                    Check(((StackPanel)embedded.Page.Content).Children.Count >= 3, "categoria de configurações disponível: " + category);
                }
                embedded.Select("Mecanismo de pesquisa"); embedded.UpdateLayout();
                // Search engine buttons tagged "blocked" must all be disabled.
                Check(Descendants(embedded).OfType<Button>().Where(static b => b.Tag as string == "blocked").All(static b => !b.IsEnabled),
                    "configurações não permitem selecionar pesquisa fora dos sites aprovados");
                embedded.Search.Text = "inexistente"; embedded.UpdateLayout();
                Check(((StackPanel)embedded.Page.Content).Children.OfType<TextBlock>().Any(t => t.Text.Contains("Nenhuma configuração")),
                    "busca de configurações informa ausência de resultados");
                // At each size the settings page must not scroll sideways and must keep at least
                // 55 units of viewport height; a screenshot is saved per width.
                embedded.Select("Privacidade e segurança");
                foreach (var size in new[] { new { Width = 1040.0, Height = 700.0 }, new { Width = 640.0, Height = 600.0 }, new { Width = 320.0, Height = 300.0 } })
                {
                    Width = size.Width; Height = size.Height; UpdateLayout();
                    Check(((FrameworkElement)embedded.Page.Content).ActualWidth <= embedded.Page.ViewportWidth + 1,
                        "configurações cabem sem rolagem horizontal em " + size.Width + "x" + size.Height);
                    Check(embedded.Page.ViewportHeight >= 55, "configurações preservam área útil de conteúdo em " + size.Width + "x" + size.Height);
                    RenderTargetBitmap settingsBitmap = new((int)embedded.ActualWidth, (int)embedded.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    settingsBitmap.Render(embedded); PngBitmapEncoder settingsEncoder = new(); settingsEncoder.Frames.Add(BitmapFrame.Create(settingsBitmap));
                    using var settingsImage = File.Create(Path.Combine(output, "windows-settings-" + size.Width + ".png")); settingsEncoder.Save(settingsImage);
                }
                Check(browser.CoreWebView2.Profile.IsInPrivateModeEnabled, "abrir e redimensionar configurações preserva a WebView e o perfil");
                // The back button in settings must show the same core again, and the dataset mark
                // set earlier must still read "kept".
                Descendants(embedded).OfType<Button>().Single(b => b.ToolTip as string == "Voltar à navegação").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(browser.CoreWebView2 == preservedSettingsCore && browser.Visibility == Visibility.Visible &&
                    await preservedSettingsCore.ExecuteScriptAsync("document.body.dataset.settingsPreserved") == "\"kept\"",
                    "closing embedded settings restores the same WebView and page state");

                Width = 1180; Height = 780; UpdateLayout();
                // The initial home page is saved and restored after the Home checks.
                string initialHome = library.Preferences.HomePage;
                ShowSettings(); embeddedSettings.Select("Inicialização"); embeddedSettings.UpdateLayout();
                TextBox homeUrl = Descendants(embeddedSettings).OfType<TextBox>().Single(t => t.ToolTip as string == "Endereço HTTPS da página inicial");
                homeUrl.Text = "https://example.com/saved-home?view=portal";
                Descendants(embeddedSettings).OfType<Button>().Single(static b => string.Equals(b.Content as string, "Salvar", StringComparison.Ordinal))
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(library.Preferences.HomePage == homeUrl.Text, "home settings Save button updates preference");
                // The saved library is decrypted and parsed as JSON to read the stored home page
                // directly.
                using (var saved = JsonDocument.Parse(Vault.Transform(File.ReadAllBytes(LibraryFile), false)))
                    Check(saved.RootElement.GetProperty("Preferences").GetProperty("HomePage").GetString() == homeUrl.Text,
                        "home settings Save button persists full URL on encrypted disk");
                // Switching to another section and back must rebuild the field from the saved
                // preference.
                embeddedSettings.Select("Aparência"); embeddedSettings.Select("Inicialização"); embeddedSettings.UpdateLayout();
                TextBox restoredHomeUrl = Descendants(embeddedSettings).OfType<TextBox>().Single(t => t.ToolTip as string == "Endereço HTTPS da página inicial");
                Check(restoredHomeUrl.Text == library.Preferences.HomePage, "home settings restores URL after switching settings sections");
                CloseSettings();
                var originalApprovedSites = ActivePolicy.Allowed;
                // One extra domain is appended to the allow list only for this save, and the
                // original array is put back afterwards.
                ActivePolicy.Allowed = [.. originalApprovedSites, "google.com.br"];
                ShowSettings(); embeddedSettings.Select("Inicialização"); embeddedSettings.UpdateLayout();
                Descendants(embeddedSettings).OfType<TextBox>().Single(t => t.ToolTip as string == "Endereço HTTPS da página inicial").Text = "www.google.com.br";
                Descendants(embeddedSettings).OfType<Button>().Single(static b => string.Equals(b.Content as string, "Salvar", StringComparison.Ordinal))
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                using (var saved = JsonDocument.Parse(Vault.Transform(File.ReadAllBytes(LibraryFile), false)))
                    Check(saved.RootElement.GetProperty("Preferences").GetProperty("HomePage").GetString() == "https://www.google.com.br/",
                        "Google Brasil home persists after normalizing scheme");
                CloseSettings(); ActivePolicy.Allowed = originalApprovedSites;

                library.Preferences.HomePage = "https://example.com/home-regression?view=start";
                // RunAndCaptureAsync swallows its own failures, including a missed navigation, so
                // the checks right after it carry the verdict.
                ShowSettings(); await RunAndCaptureAsync(null);
                Check(embeddedSettings == null && browser.Visibility == Visibility.Visible &&
                    browser.CoreWebView2.Source == library.Preferences.HomePage, "Home closes settings and displays the configured full URL");
                ShowPages(false); await RunAndCaptureAsync(null);
                Check(embeddedFeature == null && browser.Visibility == Visibility.Visible,
                    "Home closes internal menu pages and reveals the site");

                // The state is set to null in a personal profile without a local password, to
                // check that the toolbar Home still works; all three values are restored
                // afterwards.
                State savedState = state; bool savedPersonalProfile = personalProfile; bool savedRequirePassword = requireLocalPassword;
                state = null; personalProfile = true; requireLocalPassword = false;
                ShowSettings();
                Button toolbarHome = Descendants(root).OfType<Button>().Single(b => b.ToolTip as string == "Página inicial");
                await RunAndCaptureAsync(() => toolbarHome.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)));
                Check(embeddedSettings == null && browser.Visibility == Visibility.Visible &&
                    browser.CoreWebView2.Source == library.Preferences.HomePage,
                    "actual toolbar Home opens saved page with no local credential in password-free personal profile");
                state = savedState; personalProfile = savedPersonalProfile; requireLocalPassword = savedRequirePassword;
                library.Preferences.HomePage = initialHome;
                // The Home navigations replaced the page, so the dataset mark is set again for the
                // menu-page check below.
                await browser.CoreWebView2.ExecuteScriptAsync("document.body.dataset.settingsPreserved='kept'");

                // One entry's title matches the search and its address carries a query; the other
                // is a day older and must be filtered out.
                library.History.Add(new PageEntry("https://example.com/path?token=private", "Página de exemplo com título longo para testar o histórico", "", DateTimeOffset.Now));
                library.History.Add(new PageEntry("https://example.com/video", "Vídeo", "", DateTimeOffset.Now.AddDays(-1)));
                var historyPage = CreateHistoryPage();
                historyPage.Show(); historyPage.UpdateLayout();
                var historyView = Descendants(historyPage).OfType<HistoryView>().Single();
                historyView.Search.Text = "exemplo"; historyPage.UpdateLayout();
                // No visible text may show the filtered entry's title or the query string of the
                // matching one.
                Check(!Descendants(historyView).OfType<TextBlock>().Any(t => t.Text == "Vídeo" || t.Text.Contains("token=private")),
                    "history search filters titles and conceals URL query strings");
                Descendants(historyView).OfType<Button>().Single(b => b.ToolTip as string == "Remover do histórico").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(library.History.Count == 1 && historyPage.IsVisible, "removing a history entry preserves the window and filter");
                historyView.Search.Clear();
                foreach (var size in new[] { new { Width = 960.0, Height = 680.0 }, new { Width = 640.0, Height = 500.0 }, new { Width = 320.0, Height = 300.0 } })
                {
                    Width = size.Width; Height = size.Height; UpdateLayout(); historyPage.UpdateLayout();
                    // The history view must fit inside the page at each size, and its list, the
                    // view's second child, must stay at least 100 high.
                    Check(historyView.ActualWidth <= historyPage.ActualWidth && historyView.ActualHeight <= ((DockPanel)((ScrollViewer)historyPage.Content).Content).Height,
                        "history fits " + size.Width + "x" + size.Height);
                    Check(((ScrollViewer)historyView.Children[1]).ActualHeight >= 100, "history preserves readable list height at " + size.Width + "x" + size.Height);
                    RenderTargetBitmap historyBitmap = new((int)historyPage.ActualWidth, (int)historyPage.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    historyBitmap.Render(historyPage); PngBitmapEncoder historyEncoder = new(); historyEncoder.Frames.Add(BitmapFrame.Create(historyBitmap));
                    using var historyImage = File.Create(Path.Combine(output, "windows-history-" + size.Width + ".png")); historyEncoder.Save(historyImage);
                }
                // The first press only opens the confirmation, Cancelar returns without deleting,
                // and only Limpar followed by Apagar tudo empties the history.
                ConfirmAndClearHistory("Limpar histórico");
                Check(library.History.Count == 1, "clearing history requires confirmation");
                ConfirmAndClearHistory("Cancelar");
                Check(library.History.Count == 1, "canceling clear preserves history");
                ConfirmAndClearHistory("Limpar histórico");
                ConfirmAndClearHistory("Apagar tudo");
                Check(library.History.Count == 0, "confirmed clear removes all history entries");
                historyPage.Close();
                // Cancelling the editor must leave the saved name unchanged even though its field
                // was edited.
                string originalProfileName = library.Profile.Name;
                var editor = CreateProfileEditor(); editor.Show(); editor.UpdateLayout();
                Descendants(editor).OfType<TextBox>().First().Text = "Não salvar";
                Descendants(editor).OfType<Button>().Single(b => b.ToolTip as string == "Cancelar").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Check(library.Profile.Name == originalProfileName, "canceling profile customization preserves saved identity");
                editor = CreateProfileEditor(); editor.Show(); editor.UpdateLayout();
                TextBox[] profileFields = Descendants(editor).OfType<TextBox>().ToArray();
                // An invalid email keeps the editor open with nothing saved; a valid one closes it
                // and saves both fields.
                profileFields[0].Text = "Ana Silva"; profileFields[1].Text = "invalid"; SaveProfileEditor();
                Check(editor.IsVisible && library.Profile.Name == originalProfileName,
                    "profile rejects invalid email without changing saved identity");
                profileFields[1].Text = "ana@example.com"; SaveProfileEditor();
                Check(!editor.IsVisible && library.Profile.Name == "Ana Silva" &&
                    library.Profile.Email == "ana@example.com", "profile editor saves local name and email");
                // The reloaded library must give the initials of the saved name, proving the
                // profile was written to the protected file.
                Check(JsonSerializer.Deserialize<BrowserLibrary>(Vault.Transform(File.ReadAllBytes(LibraryFile), false)).Profile.Initials == "AS",
                    "saved profile survives protected library reload");
                editor = CreateProfileEditor(); editor.Show();
                foreach (var size in new[] { new { Width = 480.0, Height = 620.0 }, new { Width = 320.0, Height = 300.0 } })
                {
                    Width = size.Width; Height = size.Height;
                    UpdateLayout(); editor.UpdateLayout(); await Task.Delay(100);
                    // Each field's parent chain is Border, ScrollViewer and a container, and that
                    // container must be at most 220 wide at both sizes.
                    Check(Descendants(editor).OfType<TextBox>().All(t => ((FrameworkElement)((ScrollViewer)((Border)t.Parent).Parent).Parent).ActualWidth <= 220),
                        "profile editor fits " + size.Width + "x" + size.Height);
                    RenderTargetBitmap editorBitmap = new((int)editor.ActualWidth, (int)editor.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    editorBitmap.Render(editor); PngBitmapEncoder editorEncoder = new(); editorEncoder.Frames.Add(BitmapFrame.Create(editorBitmap));
                    using var editorImage = File.Create(Path.Combine(output, "windows-profile-" + size.Width + ".png")); editorEncoder.Save(editorImage);
                }
                editor.Close();
                // The profile page must open embedded, with no owned windows at all.
                ShowProfile(); await Task.Delay(100); UpdateLayout();
                Check(embeddedFeature?.Title == "Perfil do Browser Seguro" && OwnedWindows.Count == 0,
                    "profile opens inside the current browser without another window");
                Sample("windows-profile-embedded");
                CloseFeature(null);
                Width = 1180; Height = 780; UpdateLayout();

                // Dark mode is forced first so the first toggle goes to light; both toggles must
                // keep the same core, and the initial setting is restored after.
                CoreWebView2 themeTab = browser.CoreWebView2;
                bool initialLightMode = library.Preferences.LightMode;
                library.Preferences.LightMode = false;
                ApplyAppearance();
                ApplyChromeTheme();
                ToggleTheme(); UpdateLayout();
                Check(library.Preferences.LightMode && ReferenceEquals(browser.CoreWebView2, themeTab),
                    "light theme retains same live WebView");
                Sample("windows-light-theme");
                ToggleTheme(); UpdateLayout();
                Check(!library.Preferences.LightMode && ReferenceEquals(browser.CoreWebView2, themeTab),
                    "dark theme restored without reloading page");
                library.Preferences.LightMode = initialLightMode; ApplyAppearance(); ApplyChromeTheme();

                CoreWebView2 menuPageTab = browser.CoreWebView2;
                bool savedIncognito = incognito;
                // Incognito is turned off and history, passwords and downloads allowed so every
                // menu page can open; the saved values are restored after the loop.
                bool savedHistory = ActivePolicy.AllowHistory, savedPasswords = ActivePolicy.AllowPasswordSaving, savedDownloads = ActivePolicy.BlockDownloads;
                incognito = false;
                ActivePolicy.AllowHistory = true; ActivePolicy.AllowPasswordSaving = true; ActivePolicy.BlockDownloads = false;
                (string title, Action show)[] menuPages = new (string, Action)[]
                {
                    ("Histórico local", () => ShowHistory()), ("Favoritos e listas", () => ShowBookmarks()), ("Guias e grupos", ShowTabs),
                    ("Senhas dos sites", ShowPasswords), ("Traduzir página", ShowTranslation), ("Downloads", ShowDownloads),
                    ("Extensões aprovadas", ShowExtensions), ("Ajuda e sobre", ShowHelp)
                };
                // Each page must open embedded with no owned window and the same core, and closing
                // it must show the browser again.
                foreach (var item in menuPages)
                {
                    item.show(); UpdateLayout();
                    Check(embeddedFeature?.Title == item.title && OwnedWindows.Count == 0 &&
                        ReferenceEquals(browser.CoreWebView2, menuPageTab), "menu page embedded without replacing browser: " + item.title);
                    // On the tab manager the fields must be 200 by 34, and saving a group name
                    // must set it on the first tab.
                    if (item.title == "Guias e grupos")
                    {
                        var tabsManager = Descendants(embeddedFeature).OfType<TabsManagerView>().Single();
                        Check(Descendants(tabsManager).OfType<TextBox>().All(field => field.Height == 34 && field.Width == 200),
                            "tab group inputs stay compact instead of spanning the page");
                        Descendants(tabsManager).OfType<TextBox>().First().Text = "Trabalho";
                        Descendants(tabsManager).OfType<Button>().First(button => button.Content as string == "Salvar grupo").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        Check(tabs[0].Group == "Trabalho", "compact tab manager saves the group for the selected row");
                        Sample("windows-compact-tabs");
                    }
                    CloseSettings(); UpdateLayout();
                    Check(embeddedFeature == null && browser.Visibility == Visibility.Visible &&
                        ReferenceEquals(browser.CoreWebView2, menuPageTab), "closing menu page restores same browser: " + item.title);
                }
                // The dataset mark surviving every open and close shows the page was never
                // reloaded.
                Check(await menuPageTab.ExecuteScriptAsync("document.body.dataset.settingsPreserved") == "\"kept\"",
                    "opening and closing menu pages preserves the original page DOM state");
                incognito = savedIncognito;
                ActivePolicy.AllowHistory = savedHistory; ActivePolicy.AllowPasswordSaving = savedPasswords; ActivePolicy.BlockDownloads = savedDownloads;

                int testTabCount = tabs.Count;
                // A clicked link to a forbidden host must add no tab and keep the same core.
                await OpenRequestedLink("https://outside.invalid/from-mail", true);
                Check(tabs.Count == testTabCount && ReferenceEquals(browser.CoreWebView2, menuPageTab),
                    "clicked new-window link still enforces allowed domains without replacing mail page");
                // A link the page opens by itself is dropped even though its domain is allowed.
                await OpenRequestedLink("https://example.com/from-mail", false);
                Check(tabs.Count == testTabCount, "automatic popup cannot create a browser tab");
                // The active tab's address is taken first, so the check can find that original
                // page among the old tabs after the new one opens.
                string mailSource = tabs[activeTab].Url;
                await OpenRequestedLink("https://example.com/from-mail?item=synthetic", true);
                Check(tabs.Count == testTabCount + 1 && tabs[activeTab].Url == "https://example.com/from-mail?item=synthetic" &&
                    tabs.Take(testTabCount).Any(p => p.Url == mailSource), "clicked email-style link opens a new tab and retains original tab");

                // An owned feature window holds a secret in its password box; locking must close
                // it, drop embedded settings and clear the secret.
                var dialogPage = CreateFeaturePage("Teste de diálogo protegido", out var dialogStack);
                dialogStack.Children.Add(Text("Informação sintética"));
                var dialogPassword = Password(dialogStack, "Synthetic secret");
                dialogPage.Show();
                Descendants(dialogPassword).OfType<PasswordBox>().Single().Password = "synthetic secret";
                ShowSettings();
                Lock();
                Check(!dialogPage.IsVisible && embeddedSettings == null && sessionLocked &&
                    gateOverlay?.Visibility == Visibility.Visible, "");
                Check(dialogPassword.Password.Length == 0 && embeddedFeature == null,
                    "closing or locking an embedded password page clears secret input");
                // Two environments with separate data folders, site-per-process and extensions off
                // model the work and personal profiles; their controllers stay hidden.
                var isolationOptions = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--site-per-process", AreBrowserExtensionsEnabled = false };
                var isolatedWork = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(output, "isolation-work"), options: isolationOptions);
                var isolatedPersonal = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(output, "isolation-personal"), options: isolationOptions);
                var isolatedWorkView = await isolatedWork.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(this).Handle);
                var isolatedPersonalView = await isolatedPersonal.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(this).Handle);
                try
                {
                    isolatedWorkView.IsVisible = false; isolatedPersonalView.IsVisible = false;
                    var cookieManager = isolatedWorkView.CoreWebView2.CookieManager;
                    cookieManager.AddOrUpdateCookie(cookieManager.CreateCookie("work-only", "synthetic", "example.com", "/"));
                    bool workCookieVisible = (await cookieManager.GetCookiesAsync("https://example.com")).Any(c => c.Name == "work-only");
                    // The personal store is only queried once the work cookie is visible, so a
                    // failed write fails the check on its first term.
                    bool personalCookieVisible = workCookieVisible &&
                        (await isolatedPersonalView.CoreWebView2.CookieManager.GetCookiesAsync("https://example.com")).Any(c => c.Name == "work-only");
                    Check(workCookieVisible && !personalCookieVisible,
                        "separate WebView data directories isolate work and personal cookies");
                    // A library with a login is saved in the work folder; loading from the
                    // personal folder must find no logins.
                    BrowserLibrary workLibrary = new();
                    workLibrary.Logins.Add(new SiteLogin("https://example.com", "synthetic-user", "synthetic-secret"));
                    workLibrary.Save(Path.Combine(output, "isolation-work", "library.dat"));
                    Check(BrowserLibrary.Load(Path.Combine(output, "isolation-personal", "library.dat")).Logins.Count == 0,
                        "separate protected libraries do not expose work credentials to personal profile");
                }
                finally { isolatedWorkView.Close(); isolatedPersonalView.Close(); }

                // New tab on a locked session must not reopen it and must leave no profile popup.
                Lock();
                Sample("windows-locked");
                NewTab();
                Check(browser != null && sessionLocked && profileMenu == null,
                    "new tab cannot reopen a locked session or retain a profile popup");

                // Without a required password the gate must show no password field and offer a
                // button tagged "temporary".
                var temporaryState = state;
                requireLocalPassword = false;
                Gate();
                UpdateLayout();
                Check(!Descendants(content).OfType<PasswordInput>().Any() &&
                    Descendants(content).OfType<Button>().Any(b => b.Tag as string == "temporary"), "temporary gate has no password field and offers password-free entry");
                Sample("windows-temporary-access");
                // The temporary entry must open a core while keeping the same state object and the
                // allow list.
                Descendants(content).OfType<Button>().Single(b => b.Tag as string == "temporary").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                for (int i = 0; i < 100 && browser?.CoreWebView2 == null; i++) await Task.Delay(100);
                Check(browser?.CoreWebView2 != null && state == temporaryState &&
                    !ActivePolicy.Allows("https://outside.invalid"),
                    "temporary access opens without changing credentials or bypassing site policy");
                // Requiring the password again must bring the password field back.
                Lock();
                requireLocalPassword = true;
                Gate();
                UpdateLayout();
                Check(Descendants(content).OfType<PasswordInput>().Any(), "restoring required access returns to the password gate");
                Check(!Descendants(root).OfType<TextBlock>().Any(t => t.Text == "Trabalho · gerenciado"),
                    "redundant managed-work badge is removed from the top chrome");

                // Any old snapshot is deleted first, so the check sees only what
                // SaveSessionSnapshot wrote in incognito.
                if (File.Exists(SnapshotPath)) File.Delete(SnapshotPath);
                incognito = true;
                SaveSessionSnapshot();
                Check(!File.Exists(SnapshotPath), "profile switch does not persist anonymous tabs");
                incognito = false;
                // The native handle and open window count are saved to prove each profile switch
                // reuses this window.
                IntPtr nativeWindow = new WindowInteropHelper(this).Handle;
                int nativeWindowsBefore = System.Windows.Application.Current.Windows.Count;
                string workFolder = profileFolder;
                // At least one tab allowed by the work policy is ensured, so the restore check
                // below has a page to find.
                PageEntry workPage = tabs.FirstOrDefault(p => ActivePolicy.Allows(p.Url));
                if (workPage == null) { workPage = new PageEntry("https://example.com/retained-work", "Work", "", DateTimeOffset.Now); tabs.Add(workPage); }
                // The check expects personal mode, another folder, no remote policy, a
                // non-corporate policy and no browser view.
                await SwitchProfile(true, false);
                Check(personalProfile && new WindowInteropHelper(this).Handle == nativeWindow &&
                    System.Windows.Application.Current.Windows.Count == nativeWindowsBefore,
                    "selecting personal reuses the exact native window without opening another window");
                Check(profileFolder != workFolder && remote.Current == null && !ActivePolicy.Corporate && browser == null,
                    "profile change disposes previous native view and selects independent personal storage and policy");
                // The library is reloaded after the switch and must hold no logins; its changed
                // name is saved for the isolation check.
                library = BrowserLibrary.Load(LibraryFile);
                Check(library.Logins.Count == 0, "inline personal profile cannot read work vault credentials");
                library.Profile.Name = "Personal inline test";
                SaveLibrary();
                string personalLibraryFile = LibraryFile;
                tabs.Add(new PageEntry("https://personal.example/only", "Personal", "", DateTimeOffset.Now));
                // A personal tab is added before switching back; restoring the snapshot must bring
                // the work tab and no personal one.
                await SwitchProfile(false, false);
                RestoreSessionSnapshot(true);
                Check(!personalProfile && profileFolder == workFolder && new WindowInteropHelper(this).Handle == nativeWindow &&
                    System.Windows.Application.Current.Windows.Count == nativeWindowsBefore,
                    "selecting work returns to the original profile in the same native window");
                Check(tabs.Any(p => p.Url == workPage.Url) && !tabs.Any(p => p.Url.Contains("personal.example")),
                    "switching back restores only permitted work tabs from the protected snapshot");
                // Each library file must keep only its own profile name.
                Check(BrowserLibrary.Load(personalLibraryFile).Profile.Name == "Personal inline test" &&
                    BrowserLibrary.Load(LibraryFile).Profile.Name != "Personal inline test", "profile metadata remains isolated after switching both ways");
                // Both themes at both widths give four runs of the update dialogs, each with two
                // screenshots.
                foreach (bool light in new[] { false, true })
                foreach (double width in new[] { 320.0, 480.0 })
                {
                    bool installRequested = false;
                    // The callback only records a request, so opening and postponing must leave it
                    // false.
                    var notice = new UpdateReadyWindow(RemotePolicy.AppVersion, light, _ => installRequested = true);
                    notice.Owner = this; notice.Width = width;
                    notice.Show(); await Task.Delay(100); notice.UpdateLayout();
                    Check(notice.WindowStyle == WindowStyle.None && !installRequested, "update dialog has no white caption and never installs on opening");
                    Check(notice.InstallButton.IsVisible && notice.LaterButton.IsVisible && notice.ActualWidth <= width + 1,
                        "update actions fit at " + width + " light=" + light);
                    var bitmap = new RenderTargetBitmap((int)Math.Ceiling(notice.ActualWidth), (int)Math.Ceiling(notice.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(notice);
                    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (var image = File.Create(Path.Combine(output, "update-dialog-" + (light ? "light" : "dark") + "-" + width + ".png"))) encoder.Save(image);
                    notice.LaterButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Check(!notice.IsVisible && !installRequested, "postponing update closes dialog without triggering installation");

                    // The up-to-date notice must hide the save notice and the later button, and
                    // its main button must only close it.
                    var available = UpdateReadyWindow.Notice("Você está atualizado",
                        "O Browser Seguro já está na versão mais recente disponível. As próximas atualizações serão verificadas automaticamente.",
                        RemotePolicy.AppVersion, light, false);
                    available.Owner = this; available.Width = width; available.Show(); await Task.Delay(100); available.UpdateLayout();
                    Check(available.WindowStyle == WindowStyle.None && available.SaveNotice.Visibility == Visibility.Collapsed &&
                        available.LaterButton.Visibility == Visibility.Collapsed, "up-to-date notice uses modern chrome without installation controls");
                    var availableBitmap = new RenderTargetBitmap((int)Math.Ceiling(available.ActualWidth), (int)Math.Ceiling(available.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    availableBitmap.Render(available);
                    var availableEncoder = new PngBitmapEncoder(); availableEncoder.Frames.Add(BitmapFrame.Create(availableBitmap));
                    using (var image = File.Create(Path.Combine(output, "update-status-" + (light ? "light" : "dark") + "-" + width + ".png"))) availableEncoder.Save(image);
                    available.InstallButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Check(!available.IsVisible, "up-to-date confirmation only closes the notice");
                }
                // Success writes the number of checks and their messages, then exits with code 0.
                File.WriteAllText(Path.Combine(output, "windows-ui-test.json"), JsonSerializer.Serialize(new { tests = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
                System.Windows.Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                // Failure writes the exception text with the checks so far, the last being the one
                // that failed, and exits with code 1.
                File.WriteAllText(Path.Combine(output, "windows-ui-test.json"), JsonSerializer.Serialize(new { error = ex.ToString(), checks }));
                System.Windows.Application.Current.Shutdown(1);
            }
        }
    }
}
