/*
 * Groups YouTube ad handling: Script holds the embedded filter script, read once at type
 * initialization, and IsAdRequest flags youtube.com or youtube-nocookie.com requests to ad or
 * ad-statistics paths.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace BrowserSeguro;

static class YouTubeAds
{
    static string Read()
    {
        using var stream = typeof(YouTubeAds).Assembly.GetManifestResourceStream("Browser_Seguro.youtube-ad-filter.js")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal static bool IsAdRequest(Uri uri)
    {
        // Paths compare case-insensitively, and "/api/stats/adsx" matches neither the exact nor
        // the slash-prefixed form.
        if (!Policy.Matches(uri.IdnHost, "youtube.com") && !Policy.Matches(uri.IdnHost, "youtube-nocookie.com")) return false;
        string path = uri.AbsolutePath;
        return path.StartsWith("/pagead/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/stats/ads", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/stats/ads/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/get_midroll_info", StringComparison.OrdinalIgnoreCase);
    }

    internal static readonly string Script = Read();
}
