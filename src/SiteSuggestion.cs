namespace BrowserSeguro;

/// <summary>One row of the address suggestions: the site's host, the address it opens and where it came from.</summary>
internal sealed record SiteSuggestion(string Host, string Url, string Source);
