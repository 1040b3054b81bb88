/*
 * Builds the pages that open inside the browser viewport: history, favourites, tabs, site
 * passwords, translation, downloads, extensions, help and the profile editor. Each page comes from
 * CreateFeaturePage, gets its body filled with labels and rows of buttons, and is then shown.
 * ShowFeature stacks it over the hidden WebView, and CloseFeature takes it down and decides
 * whether the view reappears. Buttons change library and persist it through SaveLibrary, or
 * navigate by writing the address box and calling NavigateAddress so the policy judges the address
 * as if it were typed. The profile editor leaves its page and field reader in profileEditor for
 * SaveProfileEditor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // The editor SaveProfileEditor saves, with a reader that builds a profile from its fields.
    (BrowserFeaturePage Page, Func<UserProfile> Read)? profileEditor;

    internal void ShowFeature(BrowserFeaturePage page)
    {
        // Pages open only in an unlocked session, over the live WebView, which is hidden and never
        // replaced; settings and any other page close first.
        if (!ProtectedSession || browserViewport is null) return;
        CloseSettings();
        // The address suggestion popup is closed because it would otherwise float over the page
        // being opened.
        addressSuggestions?.Close();
        browserViewport.Children.Add(page);
        // embeddedFeature is the single shown page; CloseFeature uses it when called with null and
        // to tell a shown page from a stale one.
        embeddedFeature = page;
        browser!.Visibility = Visibility.Hidden;
        // The page is laid out at once, so a close right after Show still finds its password fields.
        UpdateLayout();
    }

    internal void CloseFeature(BrowserFeaturePage? page)
    {
        // A null argument means whatever page is shown now; with no page shown, the call does
        // nothing.
        page ??= embeddedFeature;
        if (page is null) return;
        // A page that is no longer shown only clears its secrets.
        if (!ReferenceEquals(page, embeddedFeature)) { page.NotifyClosed(); return; }
        // NotifyClosed walks the visual tree, so layout runs before the page leaves it.
        UpdateLayout();
        browserViewport?.Children.Remove(page);
        // The field is cleared before NotifyClosed, so the view-visibility check below already
        // sees no page open.
        embeddedFeature = null;
        page.NotifyClosed();
        // Same rule as CloseSettings: a blocked or blank view stays hidden.
        if (browser is not null && embeddedSettings is null) browser.Visibility = SiteBlocked || browser.CoreWebView2?.Source is null or "about:blank" ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>
    /// Every page is created bound to this window and titled; body is the empty panel the caller
    /// fills before showing it.
    /// </summary>
    BrowserFeaturePage CreateFeaturePage(string title, out StackPanel body) => new(this, title, out body);

    /// <summary>One line of a feature page: a wrapped label followed by its buttons.</summary>
    static void Row(StackPanel body, string text, params Button[] actions)
    {
        // A wrap panel lets the buttons move below a long label in a narrow window instead of
        // being cut off.
        var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 4, 8, 4) });
        foreach (var action in actions) row.Children.Add(action);
        body.Children.Add(row);
    }

    /// <summary>
    /// True shows favourites and false shows history.
    /// </summary>
    void ShowPages(bool favorites)
    {
        if (favorites) ShowBookmarks(); else ShowHistory();
    }

    void ShowHistory()
    {
        // Under the same conditions in which RecordPage stores nothing, a status message is shown
        // instead of a page.
        if (!ActivePolicy.AllowHistory || incognito) { status.Text = "O histórico está desativado pela política ou no modo anônimo."; return; }
        CreateHistoryPage().Show();
    }

    BrowserFeaturePage CreateHistoryPage()
    {
        var page = CreateFeaturePage("Histórico local", out var body);
        // The view works on the live history list and receives SaveLibrary for its changes; an
        // entry opens through the address box, so the policy is checked again.
        body.Children.Add(new HistoryView(library.History, SaveLibrary, url => { address.Text = url; NavigateAddress(); }));
        return page;
    }

    void ShowBookmarks()
    {
        var page = CreateFeaturePage("Favoritos e listas", out var body);
        // Favourites the policy forbids stay saved but hidden, as on the favourites bar.
        var visible = library.Favorites.Where(p => ActivePolicy.Allows(p.Url)).ToArray();
        // The empty message counts only visible entries, so it appears even when policy-hidden
        // favourites remain saved.
        if (visible.Length == 0) body.Children.Add(Text("Nenhum favorito. Use a estrela da barra de endereços para salvar a página atual."));
        // Entries with a null or empty Group fall under "Sem lista"; GroupBy keeps groups and
        // entries in their first-seen order.
        foreach (var group in visible.GroupBy(p => string.IsNullOrEmpty(p.Group) ? "Sem lista" : p.Group))
        {
            body.Children.Add(Text(group.Key).With(t => t.FontWeight = FontWeights.SemiBold));
            foreach (var entry in group)
            {
                var open = Button("Abrir", (_, _) => { address.Text = entry.Url; NavigateAddress(); });
                // Favourites never change in incognito, as with the address star.
                var remove = Button("Remover", (_, _) => { library.Favorites.Remove(entry); SaveLibrary(); ShowBookmarks(); });
                // Removing an entry saves and then calls ShowBookmarks again, which builds and
                // shows a fresh page reflecting the change.
                Row(body, entry.Title + " · " + new Uri(entry.Url).Host, incognito ? [open] : [open, remove]);
            }
        }
        page.Show();
    }

    void ShowTabs()
    {
        var page = CreateFeaturePage("Guias e grupos", out var body);
        // The active index is passed by value when the page is built; activation goes through
        // ActivateTab with false, and closing goes through CloseTab.
        body.Children.Add(new TabsManagerView(tabs, activeTab, i => ActivateTab(i, false), CloseTab));
        page.Show();
    }

    void ShowPasswords()
    {
        var page = CreateFeaturePage("Senhas dos sites", out var body);
        // CheckIdle closes this page once vaultUntil has passed.
        vaultUntil = Environment.TickCount64 + ActivePolicy.VaultLockMinutes * 60000L;
        // A local function, so the unlock, remove and save handlers can clear and rebuild the same
        // body in place after each change.
        void List()
        {
            body.Children.Clear();
            // When no login is saved, the message depends on whether the policy allows saving at
            // all.
            if (library.Logins.Count == 0) body.Children.Add(Text(ActivePolicy.AllowPasswordSaving ? "Nenhuma senha salva." : "A política central não permite salvar senhas."));
            foreach (var login in library.Logins.ToArray())
            {
                // The page closes first, so the filled form is in view; the script refuses any
                // other origin or form.
                var fill = Button("Preencher", async (_, _) =>
                {
                    // The page closes even when filling then fails, leaving the status line to
                    // explain why.
                    CloseFeature(page);
                    if (!CanUsePage || browser?.CoreWebView2 is not { } core) { status.Text = "Abra a página do site para preencher."; return; }
                    // ExecuteScriptAsync returns the script's result as JSON, so success arrives
                    // as the text "true"; false, errors and anything else give the no-form
                    // message.
                    status.Text = await core.ExecuteScriptAsync(FillScript(login)) == "true" ? "Usuário e senha preenchidos." : "Nenhum formulário compatível com " + login.Origin + " nesta página.";
                });
                var remove = Button("Remover", (_, _) => { library.Logins.Remove(login); SaveLibrary(); List(); });
                // With autofill off, only Remove is offered; saved logins stay listed.
                Row(body, login.Origin + " · " + login.User, ActivePolicy.AllowAutofill ? [fill, remove] : [remove]);
            }
            // A login is saved only from an allowed page outside private mode, under the page's
            // origin, the form FillScript compares with location.origin.
            if (!ActivePolicy.AllowPasswordSaving || incognito || !CanUsePage) return;
            var origin = new Uri(browser!.CoreWebView2.Source).GetLeftPart(UriPartial.Authority);
            body.Children.Add(Text("Salvar senha deste site").With(t => t.FontWeight = FontWeights.SemiBold));
            body.Children.Add(new TextBlock { Text = "Usuário", Margin = new Thickness(8, 6, 8, 2) });
            var user = new TextBox { MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 4) };
            body.Children.Add(user);
            var secret = Password(body, "Senha");
            body.Children.Add(Button("Salvar", (_, _) =>
            {
                // An empty password is refused, while an empty user name is allowed.
                if (secret.Value.Length == 0) { status.Text = "Digite a senha para salvar."; return; }
                // The user name is trimmed, and the password is stored exactly as typed.
                library.Logins.Add(new SiteLogin(origin, user.Text.Trim(), secret.Value));
                // The typed secret is cleared as soon as it is stored, before saving and
                // rebuilding.
                secret.Clear();
                SaveLibrary();
                // Rebuilding lists the new login and shows an empty save form again.
                List();
                status.Text = "Senha salva para " + origin + ".";
            }));
        }
        // With reauth required outside preview, the page first shows only the prompt, and the
        // logins are built after the password checks out.
        if (ActivePolicy.RequireVaultReauth && !previewMode)
        {
            body.Children.Add(Text("Confirme a senha de acesso para ver as senhas salvas."));
            var secret = Password(body, "Senha de acesso");
            body.Children.Add(Button("Desbloquear", (_, _) =>
            {
                // Comparing with true treats both false and null from Verify as a mismatch.
                if (new SecurityStore().Verify(secret.Value) != true) { status.Text = "A senha de acesso não confere."; return; }
                secret.Clear();
                List();
            }));
        }
        else List();
        // The page is shown either way; when locked, it holds only the access prompt.
        page.Show();
    }

    /// <summary>
    /// A script that evaluates to true only after filling the single password form of the login's
    /// exact origin. The values travel as JSON arguments, never as script text.
    /// </summary>
    static string FillScript(SiteLogin login) =>
        "(function(o,u,p){try{if(location.origin!==o)return false;" +
        "var w=document.querySelector('input[type=password]'),f=w&&w.form;" +
        "if(!f||f.querySelectorAll('input[type=password]').length!==1||new URL(f.getAttribute('action')||'',location.href).origin!==o)return false;" +
        "var a=[].slice.call(f.querySelectorAll('input')),x=a.slice(0,a.indexOf(w)).reverse().find(function(e){return /^(text|email|tel)$/.test(e.type)});" +
        "[[x,u],[w,p]].forEach(function(c){if(!c[0])return;c[0].value=c[1];c[0].dispatchEvent(new Event('input',{bubbles:true}));c[0].dispatchEvent(new Event('change',{bubbles:true}))});" +
        "return true}catch(e){return false}})(" + string.Join(",", new[] { login.Origin, login.User, login.Password }.Select(v => JsonSerializer.Serialize(v))) + ")";

    void ShowTranslation()
    {
        var page = CreateFeaturePage("Traduzir página", out var body);
        if (!CanUsePage) body.Children.Add(Text("Abra uma página permitida para traduzi-la."));
        else
        {
            // The source is captured when the page is built, so every button translates the page
            // that was open then.
            var source = browser!.CoreWebView2.Source;
            body.Children.Add(Text("Escolha o idioma. A tradução abre somente se a política permitir o tradutor."));
            var languages = new WrapPanel();
            // The address goes through NavigateAddress, so the policy decides as for a typed one.
            foreach (var (code, name) in TranslationLanguages.All)
                languages.Children.Add(Button(name, (_, _) => { address.Text = TranslationLanguages.Target(source, code); NavigateAddress(); }));
            // Buttons sit in a wrap panel so a long language list flows over several lines.
            body.Children.Add(languages);
        }
        page.Show();
    }

    void ShowDownloads()
    {
        var page = CreateFeaturePage("Downloads", out var body);
        // The blocked notice does not hide the list, so downloads already in it still appear
        // below.
        if (ActivePolicy.BlockDownloads) body.Children.Add(Text("Downloads bloqueados pela política central."));
        if (downloads.Count == 0) body.Children.Add(Text("Nenhum download em andamento."));
        // The array copy is what this build iterates over; each Cancel rebuilds the page from
        // downloads again.
        foreach (var download in downloads.ToArray())
        {
            // Only an in-progress download is treated as running and given a Cancel button.
            var running = download.State == CoreWebView2DownloadState.InProgress;
            // With a known total, integer percent truncates, e.g. 512000 of 1024000 bytes shows 50
            // %; an unknown or zero total shows kilobytes, e.g. 2048000 bytes shows 2000 KB.
            var progress = download.TotalBytesToReceive is > 0 and var total ? download.BytesReceived * 100 / (long)total + " %" : download.BytesReceived / 1024 + " KB";
            // Every state other than in progress and completed is shown as interrupted.
            var state = running ? "em andamento" : download.State == CoreWebView2DownloadState.Completed ? "concluído" : "interrompido";
            // Cancelling rebuilds the page, so the entry reappears with its new state.
            Row(body, $"{Path.GetFileName(download.ResultFilePath)} · {state} · {progress}", running ? [Button("Cancelar", (_, _) => { download.Cancel(); ShowDownloads(); })] : []);
        }
        page.Show();
    }

    /// <summary>
    /// A blocking policy wins over any approved list; the same text is used by ShowExtensions and
    /// by the extensions settings section.
    /// </summary>
    string ExtensionsText => ActivePolicy.BlockExtensions ? "Extensões bloqueadas pela política central."
        : ActivePolicy.AllowedExtensionIds.Length == 0 ? "Nenhuma extensão aprovada pela empresa."
        : "Aprovadas pela empresa: " + string.Join(", ", ActivePolicy.AllowedExtensionIds);

    void ShowExtensions()
    {
        var page = CreateFeaturePage("Extensões aprovadas", out var body);
        body.Children.Add(Text(ExtensionsText));
        page.Show();
    }

    /// <summary>
    /// The policy revision appears only when remote holds a current policy; otherwise the local
    /// policy is named. The help page and the System settings section share this text.
    /// </summary>
    string AboutText => $"Browser Seguro {RemotePolicy.AppVersion} · perfil {ProfileLabel} · " + (remote.Current is { } current ? "política v" + current.Revision : "política local");

    void ShowHelp()
    {
        var page = CreateFeaturePage("Ajuda e sobre", out var body);
        body.Children.Add(Text(AboutText));
        // The lock interval is read from the policy when the page is built.
        body.Children.Add(Text("Somente os sites permitidos pela política abrem. A sessão é bloqueada após " + ActivePolicy.SessionLockMinutes + " minutos sem atividade. Em caso de dúvida, procure o administrador."));
        // The shortcut list is display text only and binds no keys.
        body.Children.Add(Text(string.Join("\n", "Atalhos de teclado:", "Ctrl+T · nova guia", "Ctrl+W · fechar guia", "Ctrl+L · barra de endereços", "Ctrl+F · localizar na página",
            "Ctrl+P · imprimir", "Ctrl+H · histórico", "Ctrl+D · favoritar a página", "F5 · atualizar", "F11 · tela cheia", "Alt+← / Alt+→ · voltar / avançar",
            "Ctrl+Shift+N · modo anônimo", "Ctrl+Shift+L · bloquear a sessão")));
        page.Show();
    }

    void ShowProfile()
    {
        var page = CreateFeaturePage("Perfil do Browser Seguro", out var body);
        // The card reflects library.Profile when the page is built; SaveProfileEditor rebuilds
        // only the new-tab card, not this one.
        body.Children.Add(ProfileMenu.Card(library.Profile));
        body.Children.Add(Text("Perfil " + ProfileLabel + (incognito ? " · modo anônimo" : "")));
        body.Children.Add(Button("Editar perfil", (_, _) => EditProfile()));
        page.Show();
    }

    /// <summary>
    /// Each call builds a new editor, which replaces the earlier one in profileEditor.
    /// </summary>
    void EditProfile() => CreateProfileEditor().Show();

    BrowserFeaturePage CreateProfileEditor()
    {
        var page = CreateFeaturePage("Editar perfil", out var body);
        // The chosen colour is kept in a local variable that the swatch handlers change and the
        // reader picks up at save time.
        var color = library.Profile.Color;
        // Field adds its label and framed box to body in call order and returns the box for the
        // reader.
        TextBox Field(string label, string value)
        {
            var field = new TextBox { Text = value, MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center };
            body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(8, 6, 8, 2) });
            // A 220-wide frame keeps the editor inside narrow windows; the viewer clips long text.
            body.Children.Add(new Border { Width = 220, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 8, 4),
                Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = new Border { Child = field } } });
            return field;
        }
        var name = Field("Nome", library.Profile.Name);
        var email = Field("E-mail (opcional)", library.Profile.Email);
        var swatches = new WrapPanel { Margin = new Thickness(5) };
        for (var i = 0; i < UserProfile.Colors.Length; i++)
        {
            // Each lambda needs its own copy, because the for loop shares i, which would read
            // Colors.Length after the loop ends.
            var index = i;
            // The swatch for the current colour starts with the check mark.
            var swatch = new Button { Width = 36, Height = 36, Margin = new Thickness(3), Padding = new Thickness(0), Background = ManagedSettingsView.Brush(UserProfile.Colors[i]), ToolTip = "Cor " + (i + 1), Content = i == color ? "✓" : "" };
            // A click sets the colour and moves the check mark to this swatch alone.
            swatch.Click += (_, _) => { color = index; foreach (Button other in swatches.Children) other.Content = ReferenceEquals(other, swatch) ? "✓" : ""; };
            swatches.Children.Add(swatch);
        }
        body.Children.Add(swatches);
        // Cancel closes the page without touching library; profileEditor still holds this editor
        // afterwards.
        body.Children.Add(new WrapPanel { Children = { Button("Salvar", (_, _) => SaveProfileEditor()), Button("Cancelar", (_, _) => page.Close()).With(b => b.ToolTip = "Cancelar") } });
        // The reader builds the profile from the fields only when it is called, so later edits are
        // included.
        profileEditor = (page, () => new UserProfile { Name = name.Text, Email = email.Text, Color = color });
        return page;
    }

    void SaveProfileEditor()
    {
        // Without a created editor there is nothing to save.
        if (profileEditor is not { } editor) return;
        var profile = editor.Read();
        // Read before Validate, since afterwards an emptied field looks the same as one left
        // blank.
        var typed = profile.Email.Trim().Length > 0;
        // Validate empties an invalid e-mail; a typed one that it emptied rejects the whole save.
        profile.Validate();
        if (typed && profile.Email.Length == 0) { status.Text = "Informe um e-mail válido ou deixe o campo vazio."; return; }
        library.Profile = profile;
        SaveLibrary();
        // The header avatar is rebuilt through the optional callback, when one is set.
        refreshProfileAvatar?.Invoke();
        // The new-tab page's card (its first child) was built with the old profile.
        if (newTabSurface is not null) { newTabSurface.Children.RemoveAt(0); newTabSurface.Children.Insert(0, ProfileChoices()); }
        // The editor closes only after a successful save; a rejected e-mail leaves it open for
        // correction.
        editor.Page.Close();
    }
}
