using System.Reflection;
using System.Text.Json;

namespace BrowserSeguro;

internal static class TranslationLanguages
{
    /// <summary>Monta o endereço da tradução da página atual, sem consulta nem fragmento, com o tradutor do Google.</summary>
    internal static string Target(string url, string language)
    {
        // Only codes present in the embedded list are accepted.
        if (!All.ContainsKey(language))
            throw new FormatException("Idioma inválido.");
        // Query and fragment are removed before the address is sent to the translator.
        var source = new UriBuilder(url) { Query = "", Fragment = "" }.Uri.AbsoluteUri;
        return "https://translate.google.com/translate?sl=auto&tl=" + Uri.EscapeDataString(language) +
               "&u=" + Uri.EscapeDataString(source);
    }

    /// <summary>Lista de idiomas embutida no executável.</summary>
    internal static readonly Dictionary<string, string> All =
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("Browser_Seguro.translation-languages.json")!)!;
}
