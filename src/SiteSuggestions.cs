namespace BrowserSeguro;

internal static class SiteSuggestions
{
    /// <summary>
    /// Favourites, then history (only when the policy keeps history outside incognito), newest
    /// first, then for typed text the allowed sites containing it. One row per host, at most 8,
    /// and only hosts the policy allows; each row opens the site's root, never a stored path or
    /// query. Empty text lists the recent sites.
    /// </summary>
    internal static SiteSuggestion[] Find(string text, Policy policy, IEnumerable<PageEntry> favorites, IEnumerable<PageEntry> history, bool incognito)
    {
        text = text.Trim();
        bool Contains(string? value) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
        var pages = favorites.OrderByDescending(p => p.At).Select(p => (Page: p, Source: "Favorito"))
            .Concat((policy.AllowHistory && !incognito ? history : []).OrderByDescending(p => p.At).Select(p => (Page: p, Source: "Histórico")));
        var rows = pages
            .Select(e => (Host: Uri.TryCreate(e.Page.Url, UriKind.Absolute, out var uri) ? uri.IdnHost : "", e.Page.Title, e.Source))
            .Where(e => e.Host.Length > 0 && (Contains(e.Host) || Contains(e.Title)))
            .Select(e => (e.Host, e.Source));
        if (text.Length > 0)
            rows = rows.Concat(policy.Allowed.Where(host => Contains(host)).Select(host => (Host: host, Source: "Site permitido")));
        return rows.Select(r => new SiteSuggestion(r.Host, "https://" + r.Host, r.Source))
            .Where(s => policy.Allows(s.Url))
            .DistinctBy(s => s.Host, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
    }
}
