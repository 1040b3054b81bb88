using System;
using System.Threading.Tasks;
using System.Windows;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // One WebView serves every tab: switching tabs rebuilds it on the active tab's address.
    private static PageEntry BlankTab() => new("", "Nova guia", "", DateTimeOffset.Now);

    private void NewTab()
    {
        if (sessionLocked || browser is null)
        {
            // A locked session never reopens from here, and no profile popup stays behind.
            if (profileMenu is not null) profileMenu.IsOpen = false;
            profileMenu = null;
            return;
        }
        tabs.Add(BlankTab());
        activeTab = tabs.Count - 1;
        // The blank tab shows no address or title of the previous page.
        address.Clear(); Title = "Browser Seguro";
        // Not awaited: OpenBrowser replaces browser before its first await, so the new view is in
        // place when this returns, and a quick second call supersedes this one.
        _ = OpenBrowser();
    }

    private async Task ActivateTab(int index, bool force)
    {
        if (!ProtectedSession || index < 0 || index >= tabs.Count || (index == activeTab && !force)) return;
        activeTab = index;
        restoreTabsOnOpen = true;
        await OpenBrowser();
    }

    private async Task CloseTab(int index)
    {
        if (!ProtectedSession || index < 0 || index >= tabs.Count) return;
        tabs.RemoveAt(index);
        // An inactive tab holds no view, so the live page is kept.
        if (index != activeTab)
        {
            if (index < activeTab) activeTab--;
            tabStrip?.Render(tabs, activeTab);
            return;
        }
        // The last tab becomes a fresh blank one; otherwise the next tab, or the previous one when
        // the closed tab was last, becomes active.
        if (tabs.Count == 0) tabs.Add(BlankTab());
        activeTab = Math.Min(index, tabs.Count - 1);
        restoreTabsOnOpen = true;
        await OpenBrowser();
    }

    private async Task OpenRequestedLink(string uri, bool userInitiated)
    {
        // Popups the page opens by itself are dropped; a clicked link to a site the policy forbids
        // leaves the current page as it is.
        if (!ProtectedSession || !userInitiated) return;
        if (!ActivePolicy.Allows(uri)) { status.Text = "Link bloqueado pela política central."; return; }
        tabs.Add(new PageEntry(uri, new Uri(uri).Host, "", DateTimeOffset.Now));
        activeTab = tabs.Count - 1;
        restoreTabsOnOpen = true;
        await OpenBrowser();
    }
}
