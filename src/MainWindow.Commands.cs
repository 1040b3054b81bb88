using System;
using System.Windows;
using System.Windows.Input;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    private async void FindInPage()
    {
        if (!CanUsePage) return;
        // An empty find term shows the runtime's own find bar without searching yet.
        try { await browser!.CoreWebView2.Find.StartAsync(browser.CoreWebView2.Environment.CreateFindOptions()); }
        catch { status.Text = "A busca na página não está disponível nesta versão do WebView2."; }
    }

    private void PrintPage()
    {
        // Pages on the print-DLP list stay unprintable from the menu as well as from the page.
        if (ActivePolicy.AllowPrinting && CanUsePage && !ActivePolicy.InDomains(browser!.CoreWebView2.Source, ActivePolicy.DlpPrintDomains)) browser.CoreWebView2.ShowPrintUI();
        else status.Text = "Impressão não permitida para esta página.";
    }

    private async void SavePage()
    {
        if (ActivePolicy.BlockDownloads) { status.Text = "Salvar páginas está bloqueado pela política central."; return; }
        if (!CanUsePage) return;
        try { await browser!.CoreWebView2.ShowSaveAsUIAsync(); }
        catch { status.Text = "Não foi possível salvar a página."; }
    }

    private void CopyAddress()
    {
        if (!CanUsePage) return;
        // The clipboard can be held by another program for a moment.
        try { Clipboard.SetText(browser!.CoreWebView2.Source); }
        catch { status.Text = "Não foi possível copiar o endereço."; }
    }

    private void NewWindow() => new MainWindow(personal: personalProfile).Show();

    private async void TogglePrivate()
    {
        if (!ProtectedSession || (!incognito && !ActivePolicy.AllowIncognito)) return;
        // Entering keeps the tabs (and saves them first); leaving drops the private tabs, which
        // also ends private mode, and the next open restores the saved tabs.
        var entering = !incognito;
        LockSession(discard: true, keepTabs: entering);
        incognito = entering;
        await OpenBrowser();
    }

    private void OpenAi()
    {
        address.Text = "https://gemini.google.com/";
        NavigateAddress();
    }

    /// <summary>
    /// Browser shortcuts, only in an unlocked session. Unknown keys, including plain Escape, Up,
    /// Down and Enter, are left for the focused control.
    /// </summary>
    private void HandleShortcut(object sender, KeyEventArgs e)
    {
        if (!ProtectedSession) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        Action? action = (Keyboard.Modifiers, e.Key == Key.System ? e.SystemKey : e.Key) switch
        {
            (ModifierKeys.Control, Key.T) => NewTab,
            (ModifierKeys.Control, Key.W) => () => _ = CloseTab(activeTab),
            (ModifierKeys.Control, Key.L) => () => { address.Focus(); address.SelectAll(); },
            (ModifierKeys.Control, Key.F) => FindInPage,
            (ModifierKeys.Control, Key.P) => PrintPage,
            (ModifierKeys.Control, Key.H) => () => ShowPages(false),
            (ModifierKeys.Control, Key.D) => ToggleFavorite,
            (ModifierKeys.None, Key.F5) => ReloadPage,
            (ModifierKeys.None, Key.F11) => ToggleFullScreen,
            (ModifierKeys.Alt, Key.Left) => () => NavigateHistory(false),
            (ModifierKeys.Alt, Key.Right) => () => NavigateHistory(true),
            (ModifierKeys.Control | ModifierKeys.Shift, Key.N) => TogglePrivate,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.L) => Lock,
            _ => null
        };
        if (action is null) return;
        e.Handled = true;
        action();
    }
}
