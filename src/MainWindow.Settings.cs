/*
 * Builds the content of each settings section as a vertical stack of cards. Each builder takes the
 * settings dialog and fills its cards with text from ActivePolicy, incognito and library
 * preferences. Handlers that change a preference save it through SaveLibrary and then call
 * dialog.Select with their own section name so that section is built again, and its check marks
 * and labels follow the change. Some buttons open other parts of the program instead, such as the
 * password, download and system settings pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // Section builders for CreateSettings. They only read state while building; every change
    // happens in a click handler.

    static FrameworkElement SettingsPage(params FrameworkElement[] cards)
    {
        // Cards are stacked in the order they are passed.
        var page = new StackPanel();
        foreach (var card in cards) page.Children.Add(card);
        return page;
    }

    /// <summary>
    /// A text-only card: the second argument is empty and the body is a single paragraph.
    /// </summary>
    static FrameworkElement SettingsCard(string title, string text) => ManagedSettingsView.Card(title, "", ManagedSettingsView.Paragraph(text, false));

    FrameworkElement PasswordSettings(ManagedSettingsView dialog)
    {
        // The policy is read once, so all text in this section comes from the same policy object.
        var policy = ActivePolicy;
        // When saving is blocked, an empty StackPanel takes the place of the Gerenciar senhas
        // button.
        return SettingsPage(
            ManagedSettingsView.Card("Senhas dos sites", (policy.AllowPasswordSaving ? "Salvar senhas: permitido" : "Salvar senhas: bloqueado pela política") + " · preenchimento automático " + (policy.AllowAutofill ? "permitido." : "bloqueado."),
                policy.AllowPasswordSaving ? Button("Gerenciar senhas", (_, _) => ShowPasswords()) : new StackPanel()),
            SettingsCard("Proteção", "As senhas ficam criptografadas neste dispositivo. A lista fecha após " + policy.VaultLockMinutes + " minutos" + (policy.RequireVaultReauth ? " e pede a senha de acesso ao abrir." : ".")));
    }

    FrameworkElement PrivacySettings(ManagedSettingsView dialog)
    {
        var p = ActivePolicy;
        // An empty list reads "nenhum" rather than an empty string.
        static string Names(string[] items) => items.Length == 0 ? "nenhum" : string.Join(", ", items);
        // History is shown as saved only when the policy allows it and the window is not private,
        // the same test RecordPage applies.
        return SettingsPage(
            SettingsCard("Proteção ativa", $"Anúncios {(p.BlockAds ? "bloqueados" : "permitidos")} · rastreadores {(p.BlockTrackers ? "bloqueados" : "permitidos")} · histórico {(p.AllowHistory && !incognito ? "salvo neste dispositivo" : "não salvo")}."),
            SettingsCard("Sites", (p.Corporate ? "Somente os sites permitidos abrem: " + Names(p.Allowed) : "Abrem os sites HTTPS não bloqueados") + ". Bloqueados: " + Names(p.Blocked) + "."),
            SettingsCard("Proteção de dados", $"Cópia e colagem bloqueadas em: {Names(p.DlpClipboardDomains)}. Envio de dados bloqueado em: {Names(p.DlpUploadDomains)}. Impressão bloqueada em: {Names(p.DlpPrintDomains)}. Marca d'água em: {Names(p.SensitiveDomains)}."),
            ManagedSettingsView.Card("Dados de navegação", personalProfile ? "Regras locais do perfil pessoal." : "Regras definidas pela empresa; somente leitura.",
                Button("Excluir dados de navegação", (_, _) => ConfirmClear())));
    }

    /// <summary>
    /// Availability is decided when the section is built by asking the policy about the fixed
    /// Gemini address.
    /// </summary>
    FrameworkElement AiSettings(ManagedSettingsView dialog) => SettingsPage(
        SettingsCard("Modo IA · Gemini", "O botão Modo IA aparece na barra de endereços durante a pesquisa e abre o Gemini como um site comum, com as mesmas regras. Nenhum conteúdo das páginas é enviado automaticamente."),
        SettingsCard("Disponibilidade", ActivePolicy.Allows("https://gemini.google.com/") ? "O Gemini é permitido pela política atual." : "O Gemini está bloqueado pela política atual."));

    /// <summary>
    /// After ToggleTheme, the section is selected again so the card's label and button text flip.
    /// </summary>
    FrameworkElement AppearanceSettings(ManagedSettingsView dialog) => SettingsPage(
        AppearanceOptions(() => dialog.Select("Aparência")),
        ManagedSettingsView.Card("Tema", library.Preferences.LightMode ? "Claro" : "Escuro",
            Button(library.Preferences.LightMode ? "Usar tema escuro" : "Usar tema claro", (_, _) => { ToggleTheme(); dialog.Select("Aparência"); })));

    FrameworkElement SearchSettings(ManagedSettingsView dialog)
    {
        var engines = new StackPanel();
        // A fixed list of three engines; the stored key is what the check mark is compared with.
        foreach (var (key, name) in new[] { ("google", "Google"), ("bing", "Bing"), ("duckduckgo", "DuckDuckGo") })
        {
            // A click stores the key, saves it, and rebuilds the section so the check mark moves.
            var choice = Button((library.Preferences.SearchEngine == key ? "✓ " : "") + name, (_, _) => { library.Preferences.SearchEngine = key; SaveLibrary(); dialog.Select("Mecanismo de pesquisa"); });
            // An engine outside the approved sites cannot be chosen.
            if (!ActivePolicy.Allows(SettingsPreferences.Search("", key))) { choice.Tag = "blocked"; choice.IsEnabled = false; }
            engines.Children.Add(choice);
        }
        return SettingsPage(ManagedSettingsView.Card("Pesquisa na barra de endereços", "Mecanismos fora dos sites aprovados ficam indisponíveis.", engines));
    }

    FrameworkElement DefaultBrowserSettings(ManagedSettingsView dialog) => SettingsPage(
        ManagedSettingsView.Card("Navegador padrão", "Escolha o navegador padrão nas configurações do Windows.", Button("Abrir aplicativos padrão", (_, _) => OpenSystemSettings("ms-settings:defaultapps"))));

    FrameworkElement StartupSettings(ManagedSettingsView dialog)
    {
        // The box starts with the saved home page, which may be empty.
        var home = new TextBox { Text = library.Preferences.HomePage, ToolTip = "Endereço HTTPS da página inicial", MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        var save = new Button { Content = "Salvar", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 5, 16, 5) };
        save.Click += (_, _) =>
        {
            // Empty restores the default; otherwise a scheme-less entry becomes https and the
            // result must be an https address the policy allows.
            var text = home.Text.Trim();
            if (text.Length > 0)
            {
                if (!text.Contains("://")) text = "https://" + text;
                if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !ActivePolicy.Allows(uri.AbsoluteUri))
                {
                    status.Text = "Informe um endereço HTTPS permitido pela política.";
                    return;
                }
                text = uri.AbsoluteUri;
            }
            // An empty entry is saved as empty, which the card text describes as falling back to
            // search or the first allowed site.
            library.Preferences.HomePage = text;
            SaveLibrary();
            status.Text = "Página inicial salva.";
        };
        return SettingsPage(
            ManagedSettingsView.Card("Página inicial", "Aberta pelo botão Página inicial. Vazio usa o mecanismo de pesquisa ou o primeiro site permitido.", new StackPanel { Children = { home, save } }),
            SettingsCard("Abertura protegida", "O navegador sempre abre pela tela de acesso e restaura somente as guias permitidas da última sessão."));
    }

    /// <summary>
    /// The translation line lists the display names of the same languages Traduzir página offers.
    /// </summary>
    FrameworkElement LanguageSettings(ManagedSettingsView dialog) => SettingsPage(
        SettingsCard("Idioma da interface", "Português (Brasil)."),
        SettingsCard("Tradução de páginas", "Idiomas de Traduzir página: " + string.Join(", ", TranslationLanguages.All.Values) + "."));

    /// <summary>
    /// The Ver downloads button is built only when downloads are not blocked; otherwise an empty
    /// panel fills its slot.
    /// </summary>
    FrameworkElement DownloadSettings(ManagedSettingsView dialog) => SettingsPage(
        ManagedSettingsView.Card("Arquivos", ActivePolicy.BlockDownloads ? "Downloads e \"Salvar página como\" estão bloqueados pela política central." : "Downloads permitidos; cada arquivo pede um local para salvar.",
            ActivePolicy.BlockDownloads ? new StackPanel() : Button("Ver downloads", (_, _) => ShowDownloads())),
        SettingsCard("Impressão", ActivePolicy.AllowPrinting ? "Impressão permitida." : "Impressão bloqueada pela política central."));

    FrameworkElement AccessibilitySettings(ManagedSettingsView dialog)
    {
        var zooms = new WrapPanel();
        // Percentages map to zoom factors 0.9 to 1.5; the check mark needs the stored factor to
        // equal percent / 100.0 exactly.
        foreach (var percent in new[] { 90, 100, 125, 150 })
            zooms.Children.Add(Button((library.Preferences.DefaultZoom == percent / 100.0 ? "✓ " : "") + percent + " %", (_, _) =>
            {
                library.Preferences.DefaultZoom = percent / 100.0;
                SaveLibrary();
                // The new zoom is applied right away as well as stored as the default.
                SetZoom(percent / 100.0);
                dialog.Select("Acessibilidade");
            }));
        return SettingsPage(
            ManagedSettingsView.Card("Zoom padrão", "Tamanho das páginas ao abrir o navegador.", zooms),
            ManagedSettingsView.Card("Recursos do Windows", "Leitor de tela, contraste e tamanho do texto.", Button("Abrir acessibilidade do Windows", (_, _) => OpenSystemSettings("ms-settings:easeofaccess"))));
    }

    /// <summary>
    /// Passing true to CheckUpdates marks this as a check the user asked for.
    /// </summary>
    FrameworkElement SystemSettings(ManagedSettingsView dialog) => SettingsPage(
        ManagedSettingsView.Card("Sobre", AboutText, Button("Procurar atualizações", async (_, _) => await CheckUpdates(true))));

    FrameworkElement ResetSettings(ManagedSettingsView dialog) => SettingsPage(
        ManagedSettingsView.Card("Preferências deste dispositivo", "Restaura fundo, tema, pesquisa, página inicial e zoom. Favoritos, senhas, histórico e a política da empresa não mudam.",
            Button("Restaurar padrões", (_, _) =>
            {
                // The session may lock while the question is open, so it is checked afterwards.
                if (MessageBox.Show(this, "Restaurar as preferências padrão deste dispositivo?", "Redefinir configurações", MessageBoxButton.YesNo) != MessageBoxResult.Yes || !ProtectedSession) return;
                // A new SettingsPreferences replaces every preference at once; the theme and zoom
                // are then applied again from those defaults.
                library.Preferences = new SettingsPreferences();
                SaveLibrary();
                ApplyAppearance();
                SetZoom(library.Preferences.DefaultZoom);
                dialog.Select("Redefinir configurações");
            })));

    /// <summary>
    /// Shows the same text as the Extensões aprovadas page.
    /// </summary>
    FrameworkElement ExtensionSettings(ManagedSettingsView dialog) => SettingsPage(SettingsCard("Extensões aprovadas", ExtensionsText));
}
