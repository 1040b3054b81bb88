using System.Text;
using System.Text.Json;

namespace BrowserSeguro;

internal static class SelfTest
{
    /// <summary>
    /// Console self-test (--self-test): one "ok: …" or "falhou: …" line per check; 0 only when all
    /// pass. Each check runs on its own, so an exception fails only that check.
    /// </summary>
    internal static int Run()
    {
        var sample = new Policy { Corporate = true, Allowed = ["example.com", "doubleclick.net"] };
        var data = Encoding.UTF8.GetBytes("Browser Seguro: teste do cofre local");
        var checks = new (string Name, Func<bool> Passes)[]
        {
            ("documento de confiança das políticas carregado", () => PolicySignature.KeyId.Length > 0),
            ("filtro de anúncios do YouTube carregado", () => YouTubeAds.Script.Length > 0),
            ("filtro de anúncios da Twitch carregado", () => TwitchAds.Script.Length > 0),
            ("lista de idiomas de tradução carregada", () => TranslationLanguages.All.Count > 0),
            ("política corporativa permite site autorizado em HTTPS", () => sample.Allows("https://example.com/")),
            ("política corporativa recusa HTTP", () => !sample.Allows("http://example.com/")),
            ("política corporativa recusa site fora da lista", () => !sample.Allows("https://outro.example/")),
            ("política corporativa recusa site de anúncios", () => !sample.Allows("https://doubleclick.net/")),
            ("cofre local protege e recupera os dados", () =>
            {
                var protectedData = Vault.Transform(data, true);
                return !protectedData.AsSpan().SequenceEqual(data) && Vault.Transform(protectedData, false).AsSpan().SequenceEqual(data);
            }),
            ("atualização recusa download em outro servidor", () =>
            {
                BrowserUpdate.Parse(Update("updates.example"));
                try { BrowserUpdate.Parse(Update("outro.example")); return false; }
                catch (FormatException) { return true; }
            })
        };
        int failed = 0;
        foreach (var (name, passes) in checks)
        {
            bool ok;
            string detail = "";
            try { ok = passes(); }
            catch (Exception ex) { ok = false; detail = " (" + ex.Message + ")"; }
            Console.WriteLine((ok ? "ok: " : "falhou: ") + name + detail);
            if (!ok) failed++;
        }
        return failed == 0 ? 0 : 1;
    }

    // An update manifest in BrowserUpdate.Parse's format whose installer lies on the given host.
    static JsonElement Update(string host) => JsonSerializer.SerializeToElement(new
    {
        version = "1.0.1",
        files = new[]
        {
            new { file = "Browser_Seguro-Setup-1.0.1.exe", url = $"https://{host}/downloads/browser-seguro/Browser_Seguro-Setup-1.0.1.exe", sha256 = new string('a', 64), bytes = 1024 }
        }
    });
}
