/*
 * Builds the new-tab appearance controls, the embedded settings view, the favorites bar and the
 * window itself, all around the shared `library.Preferences` object. Every appearance change
 * follows the same order: write the preference, call SaveLibrary, call ApplyAppearance to repaint,
 * then invoke the caller's refresh callback. The constructor builds the chrome and footer, tracks
 * user activity, and blocks clipboard and drag transfers in the work profile. It also starts the
 * timers, and on Loaded it reads the vault and remote policy before calling Gate. ActivePolicy
 * decides which policy governs favorites, navigation and transfers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a card of colour swatches, an image picker and a reset button; the refresh callback
    /// lets the caller rebuild the card so the checkmark moves to the new choice.
    /// </summary>
    private FrameworkElement AppearanceOptions(Action refresh)
    {
        var panel = new StackPanel();
        panel.Children.Add(ManagedSettingsView.Paragraph("Personalize o fundo das novas guias. Os sites mantêm a própria aparência.", true));
        var colors = new WrapPanel();
        foreach (var color in new[] { "#0E1727", "#202124", "#182A25", "#272039", "#382421", "#193047" })
        {
            // The checkmark appears only when the colour matches and no image is set, so choosing
            // an image clears every check.
            var swatch = new Button { Width = 44, Height = 40, Margin = new Thickness(3), Padding = new Thickness(0), Background = ManagedSettingsView.Brush(color), ToolTip = "Cor sólida " + color, Content = library.Preferences.BackgroundColor == color && library.Preferences.BackgroundImage.Length == 0 ? "✓" : "" };
            AutomationProperties.SetName(swatch, "Cor sólida " + color);
            // The image must be cleared here because ApplyAppearance paints any stored image over
            // the solid colour on the new-tab surface.
            swatch.Click += (_, _) => { library.Preferences.BackgroundColor = color; library.Preferences.BackgroundImage = ""; SaveLibrary(); ApplyAppearance(); refresh(); };
            colors.Children.Add(swatch);
        }
        panel.Children.Add(colors);
        panel.Children.Add(Button("Escolher imagem do dispositivo", (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "Imagens|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Title = "Personalizar nova guia" };
            // ProtectedSession is checked after the modal dialog closes, so the choice is
            // discarded if the session is no longer protected.
            if (dialog.ShowDialog(this) != true || !ProtectedSession) return;
            try
            {
                // The limit is 10 × 1024 × 1024 = 10,485,760 bytes; throwing sends oversized files
                // to the same catch message as undecodable ones.
                if (new FileInfo(dialog.FileName).Length > 10 * 1024 * 1024) throw new FormatException();
                int width;
                int height;
                using (var file = File.OpenRead(dialog.FileName))
                {
                    // DelayCreation reads only the header for the dimensions, and the file stream
                    // is closed before the full decode below.
                    var metadata = BitmapDecoder.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                    width = metadata.PixelWidth;
                    height = metadata.PixelHeight;
                }
                var source = new BitmapImage();
                source.BeginInit();
                // OnLoad reads all pixels during EndInit, so the file is not held open afterwards.
                source.CacheOption = BitmapCacheOption.OnLoad;
                // The longer side is decoded at 1280 px and WPF keeps the aspect ratio: 4000×3000
                // becomes 1280×960, and 1000×2000 becomes 640×1280.
                if (width >= height) source.DecodePixelWidth = 1280;
                else source.DecodePixelHeight = 1280;
                source.UriSource = new Uri(dialog.FileName, UriKind.Absolute);
                source.EndInit();
                source.Freeze();
                // Re-encoding makes the stored value JPEG at quality 80 whatever the source format
                // was.
                var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
                encoder.Frames.Add(BitmapFrame.Create(source));
                using var preview = new MemoryStream();
                encoder.Save(preview);
                // The encoded JPEG is capped at 1,000,000 bytes before Base64, which adds about a
                // third to the stored string.
                if (preview.Length > 1000000) throw new FormatException();
                // The bytes are stored as Base64 text in the preferences; ApplyAppearance decodes
                // them back into an ImageBrush.
                library.Preferences.BackgroundImage = Convert.ToBase64String(preview.ToArray());
                SaveLibrary();
                ApplyAppearance();
                refresh();
            }
            catch { status.Text = "Escolha uma imagem JPG ou PNG válida de até 10 MB."; }
        }));
        panel.Children.Add(Button("Restaurar fundo padrão", (_, _) =>
        {
            // #0E1727 is RGB(14, 23, 39), the same colour the constructor sets as the initial
            // window background.
            library.Preferences.BackgroundColor = "#0E1727";
            library.Preferences.BackgroundImage = "";
            SaveLibrary(); ApplyAppearance(); refresh();
        }));
        return ManagedSettingsView.Card("Personalizar nova guia", "Imagem local ou cor sólida · salvo somente neste dispositivo.", panel);
    }

    /// <summary>
    /// Validates the preferences, then paints the window and tab strip with the solid colour and
    /// reapplies the chrome theme; only the new-tab surface can show the image.
    /// </summary>
    private void ApplyAppearance()
    {
        library.Preferences.Validate();
        Background = ManagedSettingsView.Brush(library.Preferences.BackgroundColor);
        if (tabStrip is not null) tabStrip.Background = Background;
        ApplyChromeTheme();
        // Before the new-tab surface exists, only the window and tab strip are updated.
        if (newTabSurface is null) return;
        // The colour is set first so that a failed image decode still leaves the solid colour
        // behind.
        newTabSurface.Background = Background;
        if (library.Preferences.BackgroundImage.Length > 0)
        {
            // If Base64 or image decoding fails, the preference is cleared in memory only; nothing
            // is saved here, so it stays cleared until the next SaveLibrary.
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(library.Preferences.BackgroundImage));
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad is required because the MemoryStream is disposed when this block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                newTabSurface.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            }
            catch { library.Preferences.BackgroundImage = ""; }
        }
    }

    /// <summary>
    /// The new-tab page holds the profile choices, with a bottom-right icon that opens settings
    /// directly on the Aparência section.
    /// </summary>
    private Grid CreateNewTabSurface()
    {
        var page = new Grid();
        var profiles = ProfileChoices();
        page.Children.Add(profiles);
        // The null-conditional is needed because ShowSettings can return early and leave
        // embeddedSettings null.
        var settings = BrowserToolbar.Icon("\uE790", "Personalizar nova guia", () => { ShowSettings(); embeddedSettings?.Select("Aparência"); });
        settings.HorizontalAlignment = HorizontalAlignment.Right;
        settings.VerticalAlignment = VerticalAlignment.Bottom;
        settings.Margin = new Thickness(12);
        page.Children.Add(settings);
        return page;
    }

    /// <summary>
    /// The section lambdas capture `dialog` before it is assigned; the `dialog!` inside them is
    /// non-null as long as they run only after the constructor below returns.
    /// </summary>
    internal ManagedSettingsView CreateSettings()
    {
        ManagedSettingsView? dialog = null;
        var sections = new[]
        {
            new SettingsSection("Preenchimento automático e senhas", "\uE8D7", "Credenciais protegidas e controle de preenchimento.", () => PasswordSettings(dialog!)),
            new SettingsSection("Privacidade e segurança", "\uE72E", "Proteção ativa em cada página e recurso.", () => PrivacySettings(dialog!)),
            new SettingsSection("Desempenho", "\uE9D9", "Economia de memória sem interromper a proteção.", () => SettingsPage(
                SettingsCard("Uma WebView ativa", "As guias inativas são descarregadas. Ao alternar, a página é recarregada e formulários não enviados podem ser perdidos."),
                SettingsCard("Memória ao minimizar", "O navegador solicita ao WebView2 a meta de consumo reduzido enquanto a janela está minimizada. A página continua ativa; não há suspensão forçada."))),
            new SettingsSection("Inovações de IA", "\uE8B9", "Disponibilidade e privacidade dos recursos de inteligência artificial.", () => AiSettings(dialog!)),
            new SettingsSection("Aparência", "\uE790", "Uma interface escura, legível e adaptável.", () => AppearanceSettings(dialog!)),
            new SettingsSection("Mecanismo de pesquisa", "\uE721", "Escolha como pesquisar pela barra de endereços.", () => SearchSettings(dialog!)),
            new SettingsSection("Navegador padrão", "\uE737", "Preferências de aplicativos do sistema operacional.", () => DefaultBrowserSettings(dialog!)),
            new SettingsSection("Inicialização", "\uE7E8", "Acesso protegido desde a abertura do navegador.", () => StartupSettings(dialog!)),
            new SettingsSection("Idiomas", "\uE8C1", "Idioma da interface e do conteúdo da web.", () => LanguageSettings(dialog!)),
            new SettingsSection("Downloads", "\uE896", "Arquivos, impressão e exportação de páginas.", () => DownloadSettings(dialog!)),
            new SettingsSection("Acessibilidade", "\uE776", "Leitura, teclado e recursos do Windows.", () => AccessibilitySettings(dialog!)),
            new SettingsSection("Sistema", "\uE713", "Informações do aplicativo e atualizações.", () => SystemSettings(dialog!)),
            new SettingsSection("Redefinir configurações", "\uE777", "Restaurar somente as preferências deste dispositivo.", () => ResetSettings(dialog!)),
            new SettingsSection("Extensões", "\uE8F1", "Componentes autorizados pela empresa.", () => ExtensionSettings(dialog!))
        };
        // The revision is 0 when there is no current remote policy, and the last argument is true
        // for the work profile.
        dialog = new ManagedSettingsView(
            sections,
            remote.Current?.Revision ?? 0,
            new Action(CloseSettings),
            !personalProfile);
        return dialog;
    }

    /// <summary>
    /// Does nothing when the session is locked, there is no viewport, or settings are already open,
    /// so only one settings view is ever added.
    /// </summary>
    private void ShowSettings()
    {
        if (!ProtectedSession || browserViewport is null || embeddedSettings is not null) return;
        addressSuggestions?.Close();
        CloseFeature(null);
        embeddedSettings = CreateSettings();
        // The browser is hidden rather than removed, and the settings view is layered into the
        // same viewport.
        browser!.Visibility = Visibility.Hidden;
        browserViewport.Children.Add(embeddedSettings);
    }

    private void CloseSettings()
    {
        // CloseFeature runs before the null check, so it happens even when no settings view is
        // open.
        CloseFeature(null);
        if (embeddedSettings is null) return;
        browserViewport?.Children.Remove(embeddedSettings);
        embeddedSettings = null;
        // The browser stays hidden while the policy block screen is visible or when there is no
        // real page (a null source or about:blank).
        if (browser is not null) browser.Visibility = SiteBlocked || browser.CoreWebView2?.Source is null or "about:blank" ? Visibility.Hidden : Visibility.Visible;
    }

    private void ConfirmClear()
    {
        // ClearSession runs only when the user answers Yes.
        if (MessageBox.Show(this, "Excluir cookies, cache, histórico, favoritos e senhas dos sites?", "Excluir dados", MessageBoxButton.YesNo) == MessageBoxResult.Yes) ClearSession();
    }

    private void OpenSystemSettings(string uri)
    {
        // UseShellExecute lets the shell pick the handler for the URI; any launch failure is
        // reported in the status bar.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { status.Text = "Não foi possível abrir as configurações do Windows."; }
    }

    private void ApplyChromeTheme() => ChromeTheme.Apply(this, library.Preferences.LightMode);
    /// <summary>
    /// Flips LightMode, saves it and repaints; ApplyAppearance already reapplies the chrome theme
    /// before the explicit call.
    /// </summary>
    private void ToggleTheme()
    {
        if (!ProtectedSession) return;
        library.Preferences.LightMode = !library.Preferences.LightMode;
        SaveLibrary();
        ApplyAppearance();
        ApplyChromeTheme();
    }

    private void StartInventory()
    {
        // Preview windows never contact the inventory service.
        if (previewMode) return;
        // Each tick contacts the service only while the window is visible; the timer is stopped
        // when the window closes.
        inventoryTimer.Tick += async (_, _) => { if (IsVisible) await DeviceInventory.Contact(); };
        inventoryTimer.Start();
        // The first contact starts immediately without waiting for the first tick and is not
        // awaited.
        _ = DeviceInventory.Contact();
        Closed += (_, _) => inventoryTimer.Stop();
    }

    /// <summary>
    /// The match is an exact string comparison of the stored URL with the current page source.
    /// </summary>
    private bool IsCurrentFavorite() => CanUsePage && library.Favorites.Any(p => p.Url == browser?.CoreWebView2?.Source);
    private void ToggleFavorite()
    {
        // Incognito pages and pages that are blocked or not allowed by the active policy cannot be
        // added or removed.
        if (!ProtectedSession || incognito || !CanUsePage || browser?.CoreWebView2 is not { } core) return;
        var url = core.Source;
        if (!ActivePolicy.Allows(url)) return;
        if (IsCurrentFavorite()) library.Favorites.RemoveAll(p => p.Url == url);
        else
        {
            // New favourites go to the front; a blank document title falls back to the URL's host
            // name.
            library.Favorites.Insert(0, new PageEntry(url, string.IsNullOrWhiteSpace(core.DocumentTitle) ? new Uri(url).Host : core.DocumentTitle, "", DateTimeOffset.Now));
            // After an insert into a full list the count is 201, so removing index 200 drops the
            // oldest entry at the end.
            if (library.Favorites.Count > 200) library.Favorites.RemoveAt(200);
        }
        SaveLibrary();
    }

    /// <summary>
    /// Only flips and saves the flag; RefreshFavorites applies the visibility.
    /// </summary>
    private void ToggleFavoritesBar()
    {
        if (!ProtectedSession) return;
        library.Preferences.ShowFavoritesBar = !library.Preferences.ShowFavoritesBar;
        SaveLibrary();
    }

    /// <summary>
    /// Rebuilds the whole strip on each call; entries the active policy forbids are hidden but
    /// remain in the library.
    /// </summary>
    private void RefreshFavorites()
    {
        refreshFavoriteStar?.Invoke();
        if (favoritesBar is null) return;
        favoritesBar.Visibility = library.Preferences.ShowFavoritesBar ? Visibility.Visible : Visibility.Collapsed;
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var entry in library.Favorites.Where(p => ActivePolicy.Allows(p.Url)))
        {
            var item = new Button { Content = new TextBlock { Text = "★ " + entry.Title, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis }, ToolTip = entry.Url, Margin = new Thickness(3), Padding = new Thickness(10, 4, 10, 4), MinHeight = 28 };
            // The policy is checked again on click because it can change after the strip was
            // built.
            item.Click += (_, _) => { if (!ProtectedSession || !ActivePolicy.Allows(entry.Url)) return; address.Text = entry.Url; NavigateAddress(); };
            strip.Children.Add(item);
        }
        favoritesBar.Content = strip;
    }

    /// <summary>
    /// True only when a browser exists and the session is not locked.
    /// </summary>
    private bool ProtectedSession => browser is not null && !sessionLocked;

    private bool SiteBlocked => policyBlockScreen is { Visibility: Visibility.Visible };

    /// <summary>
    /// Prefers the remote policy, then the vault state's policy, then the built-in fallback,
    /// whether or not the remote one is verified.
    /// </summary>
    private Policy BasePolicy => remote.Current?.Policy ?? state?.Policy ?? fallbackPolicy;

    /// <summary>
    /// The personal profile always uses the standalone policy; otherwise only a verified remote
    /// policy is used. Outside preview, an unverified one falls back to fallbackPolicy, and in
    /// preview the vault state's policy is tried first.
    /// </summary>
    private Policy ActivePolicy
    {
        get
        {
            if (personalProfile) return standalonePolicy;
            if (remote.Current is { Verified: true } current) return current.Policy;
            if (!previewMode) return fallbackPolicy;
            return state?.Policy ?? fallbackPolicy;
        }
    }

    internal string ProfileLabel => personalProfile ? "Pessoal" : "Trabalho · gerenciado";

    /// <summary>
    /// True only when the page exists, the block screen is hidden, and the active policy allows the
    /// current source.
    /// </summary>
    private bool CanUsePage => browser?.CoreWebView2 is { } core && !SiteBlocked && ActivePolicy.Allows(core.Source);

    public MainWindow(bool preview = false, string? testProfile = null, bool personal = false)
    {
        Title = "Browser Seguro";
        Width = 1180;
        Height = 780;
        MinWidth = 320;
        MinHeight = 240;
        ResponsiveWindow.Fit(this);
        WindowStyle = WindowStyle.None;
        WindowFrame.Attach(this, root);
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/brand.png"));
        personalProfile = personal;
        previewProfileRoot = testProfile;
        // A test profile path overrides the default; otherwise the work and personal profiles get
        // separate folders under Vault.Folder.
        profileFolder = testProfile ?? Path.Combine(Vault.Folder, personal ? "webview-personal" : "webview");
        previewMode = preview;
        Background = new SolidColorBrush(Color.FromRgb(14, 23, 39));
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Browser_Seguro;component/Theme.xaml", UriKind.Relative) });
        // LayoutUpdated fires very often, so the light theme is reapplied at most once every 250
        // ms and never in dark mode.
        root.LayoutUpdated += (_, _) =>
        {
            if (library.Preferences.LightMode && Environment.TickCount64 - lastChromeTheme > 250)
            {
                lastChromeTheme = Environment.TickCount64;
                ApplyChromeTheme();
            }
        };
        root.Margin = new Thickness(0);
        windowHeader = WindowFrame.Header(this, ShowProfileSwitcher, personalProfile ? "Pessoal" : "Trabalho");
        DockPanel.SetDock(windowHeader, Dock.Top);
        root.Children.Add(windowHeader);
        var footer = new Grid();
        status.MaxHeight = 44;
        status.Margin = new Thickness(10, 3, 10, 3);
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip repeats the full status text, which may be trimmed with an ellipsis.
        status.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = status });
        var statusStyle = new Style(typeof(TextBlock));
        // An empty status collapses the text block so the footer takes no height.
        var emptyStatus = new DataTrigger { Binding = new Binding("Text") { RelativeSource = RelativeSource.Self }, Value = "" };
        emptyStatus.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        statusStyle.Triggers.Add(emptyStatus);
        status.Style = statusStyle;
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // The content is added last so the DockPanel gives it the space left between header and
        // footer.
        root.Children.Add(content);
        Content = root;
        // Activity is recorded before HandleShortcut runs, because handlers attached to the same
        // event run in the order they were added.
        PreviewKeyDown += (_, _) => RecordActivity();
        PreviewKeyDown += HandleShortcut;
        PreviewMouseDown += (_, _) => RecordActivity();
        PreviewMouseMove += (_, _) => RecordActivity();
        PreviewMouseWheel += (_, _) => RecordActivity();
        Activated += (_, _) => CheckIdle();
        StateChanged += (_, _) => { CheckIdle(); ApplyMemoryMode(); };
        address.KeyDown += AddressEnter;
        // In the work profile, when the policy forbids cross-profile transfer, copy, cut and paste
        // commands are marked handled so they do nothing.
        AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler((_, e) =>
        {
            if (!personalProfile && ProtectedSession && !ActivePolicy.AllowCrossProfileTransfer
                && (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Paste))
                e.Handled = true;
        }));
        // Drag-over shows the no-drop cursor under the same condition, and the drop below is
        // swallowed.
        PreviewDragOver += (_, e) =>
        {
            if (!personalProfile && ProtectedSession && !ActivePolicy.AllowCrossProfileTransfer)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        };
        PreviewDrop += (_, e) =>
        {
            if (!personalProfile && ProtectedSession && !ActivePolicy.AllowCrossProfileTransfer) e.Handled = true;
        };
        idle.Tick += (_, _) => CheckIdle();
        policyTimer.Tick += async (_, _) => await SyncPolicy();
        // Preview windows never start policy sync or update checks.
        if (!previewMode) policyTimer.Start();
        updateTimer.Tick += async (_, _) => await CheckUpdates(false);
        if (!previewMode)
        {
            updateTimer.Start();
            // The first update check waits 10 seconds after load and is skipped if the window has
            // closed by then.
            Loaded += async (_, _) =>
            {
                await Task.Delay(10000);
                if (IsLoaded) await CheckUpdates(false);
            };
        }
        Loaded += (_, _) => StartInventory();
        idle.Start();
        // On close, all three timers stop, the profile menu closes, and downloads and the browser
        // are disposed.
        Closed += (_, _) =>
        {
            idle.Stop();
            policyTimer.Stop();
            updateTimer.Stop();
            if (profileMenu is not null) profileMenu.IsOpen = false;
            addressSuggestions?.Dispose();
            StopDownloads();
            browser?.Dispose();
        };
        // Loading order matters: vault state, remote policy and the password requirement are set
        // before configurationReady, and a revoked work profile removes its data and returns
        // before Gate is shown.
        Loaded += async (_, _) =>
        {
            try
            {
                if (!personalProfile && !preview) FinishPendingWorkCleanup();
                state = preview ? null : Vault.Load(personalProfile);
                remote = new RemotePolicy(!preview && !personalProfile);
                requireLocalPassword = preview || LocalPasswordAccess.Load(personalProfile);
                configurationReady = true;
                // Work data is removed only when the remote policy is both verified and revoked.
                if (!personalProfile && remote.Current is { Verified: true, Revoked: true })
                {
                    await RemoveWorkData();
                    return;
                }
                Gate();
                await SyncPolicy();
                await TryOpenWithoutPassword();
            }
            catch
            {
                // Any failure disables the remote policy and still calls Gate, so the window stays
                // usable.
                remote = new RemotePolicy(false);
                configurationReady = true;
                Gate();
                status.Text = "Não foi possível verificar o perfil de trabalho. O pessoal continua independente.";
            }
        };
    }

    /// <summary>
    /// Creates a wrapped, white, 16-point text block with an 8-pixel margin.
    /// </summary>
    private static TextBlock Text(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.White,
        Margin = new Thickness(8),
        FontSize = 16
    };
}
