using System.Buffers.Text;
using System.Text.RegularExpressions;

namespace BrowserSeguro;

internal sealed class SettingsPreferences
{
    // Search address prefix and home page of each engine the settings offer.
    static readonly Dictionary<string, (string Search, string Home)> Engines = new()
    {
        ["google"] = ("https://www.google.com/search?q=", "https://www.google.com/"),
        ["bing"] = ("https://www.bing.com/search?q=", "https://www.bing.com/"),
        ["duckduckgo"] = ("https://duckduckgo.com/?q=", "https://duckduckgo.com/")
    };

    public string BackgroundColor { get; set; } = "#0E1727";
    public string BackgroundImage { get; set; } = "";
    public bool LightMode { get; set; }
    public bool ShowFavoritesBar { get; set; }
    public string HomePage { get; set; } = "";
    public string SearchEngine { get; set; } = "google";
    public double DefaultZoom { get; set; } = 1;

    /// <summary>
    /// Resets each value that could not have come from the settings pages to its default; valid
    /// values are kept as they are.
    /// </summary>
    internal void Validate()
    {
        var defaults = new SettingsPreferences();
        if (BackgroundColor == null || !Regex.IsMatch(BackgroundColor, "^#[0-9A-Fa-f]{6}$")) BackgroundColor = defaults.BackgroundColor;
        if (BackgroundImage == null || !Base64.IsValid(BackgroundImage)) BackgroundImage = defaults.BackgroundImage;
        if (SearchEngine == null || !Engines.ContainsKey(SearchEngine)) SearchEngine = defaults.SearchEngine;
        if (!(DefaultZoom >= 0.5 && DefaultZoom <= 2)) DefaultZoom = defaults.DefaultZoom;
        if (HomePage == null || HomePage.Length > 0 && !(Uri.TryCreate(HomePage, UriKind.Absolute, out var home) && home.Scheme == Uri.UriSchemeHttps)) HomePage = defaults.HomePage;
    }

    internal static string Search(string text, string engine) => Engine(engine).Search + Uri.EscapeDataString(text);

    internal static string Home(string engine) => Engine(engine).Home;

    // An unknown engine falls back to Google.
    static (string Search, string Home) Engine(string engine) => Engines.GetValueOrDefault(engine, Engines["google"]);
}
