using System.IO;

namespace BrowserSeguro;

static class TwitchAds
{
    static string Read()
    {
        // Same pattern as YouTubeAds: a missing resource makes Script's initializer fail.
        using var stream = typeof(TwitchAds).Assembly.GetManifestResourceStream("Browser_Seguro.twitch-ad-filter.js")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal static bool IsAdRequest(Uri uri)
    {
        // The Twitch ad hosts of Policy.Ads, then ad paths on twitch.tv itself; hosts are compared
        // in their IDN form.
        var host = uri.IdnHost;
        if (Policy.Ads.Any(rule => rule.EndsWith(".twitch.tv") && Policy.Matches(host, rule))) return true;
        if (!Policy.Matches(host, "twitch.tv")) return false;
        string path = uri.AbsolutePath;
        return path.Equals("/api/ads", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/ads/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/ads/", StringComparison.OrdinalIgnoreCase);
    }

    internal static readonly string Script = Read();
}
