using System.Text.Json;

namespace BrowserSeguro;

internal static class WebFilter
{
    /// <summary>
    /// Normalises a Blocked entry like Policy.Host, keeping a leading "*." (Policy.Matches treats
    /// "*.x.com" and "x.com" alike).
    /// </summary>
    internal static string Rule(string input)
    {
        var rule = input.Trim();
        return rule.StartsWith("*.") ? "*." + Policy.Host(rule[2..]) : Policy.Host(rule);
    }

    /// <summary>True when the URL contains any non-blank keyword, ignoring case; never throws.</summary>
    internal static bool Matches(string url, string[] keywords) =>
        !string.IsNullOrEmpty(url) && keywords != null &&
        keywords.Any(k => !string.IsNullOrWhiteSpace(k) && url.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Page script: an address containing a blocked or content keyword, or page text containing a
    /// content keyword, is replaced by the reserved block address that the host turns into the
    /// block screen. With no keywords it returns at once and changes nothing.
    /// </summary>
    internal static string Script(Policy policy)
    {
        string Words(IEnumerable<string> words) =>
            JsonSerializer.Serialize(words.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.ToLowerInvariant()).Distinct());
        return $$"""
            (function () {
                try {
                    var words = {{Words(policy.BlockedKeywords.Concat(policy.ContentKeywords))}}, text = {{Words(policy.ContentKeywords)}};
                    if (!words.length) return;
                    function hit(value, list) {
                        value = String(value || '').toLowerCase();
                        return list.some(function (word) { return value.indexOf(word) >= 0; });
                    }
                    function block() { location.replace('https://browser-seguro.invalid/__web-filter-block'); }
                    if (hit(location.href, words)) { block(); return; }
                    if (!text.length) return;
                    function scan() { if (document.body && hit(document.body.innerText, text)) block(); }
                    if (document.readyState !== 'loading') scan(); else document.addEventListener('DOMContentLoaded', scan);
                    addEventListener('load', scan);
                } catch (e) { }
            })();
            """;
    }
}
