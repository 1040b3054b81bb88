using System.Text.Json;

namespace BrowserSeguro;

internal static class EnterpriseGuard
{
    /// <summary>
    /// Page script for the data-loss rules of the current host: cancels copy, cut and paste without
    /// reading the clipboard, blocks printing and shows a confidentiality watermark. With no list
    /// naming the host it changes nothing. It has no "already installed" guard, so running it again
    /// with other lists takes effect.
    /// </summary>
    internal static string Script(Policy policy) => $$"""
        (function () {
            try {
                var host = location.hostname.toLowerCase();
                function listed(list) {
                    return list.some(function (domain) {
                        domain = String(domain).toLowerCase();
                        return host === domain || host.endsWith('.' + domain);
                    });
                }
                var clipboard = listed({{JsonSerializer.Serialize(policy.DlpClipboardDomains)}});
                var print = listed({{JsonSerializer.Serialize(policy.DlpPrintDomains)}});
                var sensitive = listed({{JsonSerializer.Serialize(policy.SensitiveDomains)}});
                if (!clipboard && !print && !sensitive) return;
                if (clipboard) ['copy', 'cut', 'paste'].forEach(function (type) {
                    addEventListener(type, function (e) { e.preventDefault(); e.stopImmediatePropagation(); }, true);
                });
                if (print) window.print = function () { };
                function apply() {
                    var root = document.documentElement;
                    if (!root) return;
                    if (print) {
                        var style = document.createElement('style');
                        style.textContent = '@media print { html { display: none !important; } }';
                        root.appendChild(style);
                    }
                    if (sensitive) {
                        var mark = document.createElement('div');
                        mark.textContent = 'CONFIDENCIAL · Browser Seguro';
                        mark.setAttribute('aria-hidden', 'true');
                        mark.style.cssText = 'position:fixed;right:12px;bottom:12px;z-index:2147483647;pointer-events:none;padding:4px 10px;border-radius:6px;background:rgba(185,28,28,.85);color:#fff;font:600 12px "Segoe UI",sans-serif';
                        root.appendChild(mark);
                    }
                }
                if (document.readyState !== 'loading') apply(); else document.addEventListener('DOMContentLoaded', apply);
            } catch (e) { }
        })();
        """;
}
