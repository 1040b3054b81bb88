using System.Windows;

namespace BrowserSeguro;

/// <summary>
/// Light or dark chrome. The toolbar, address field, active tab and menu read these brush keys as
/// dynamic resources; Theme.xaml holds the dark values, and the light ones override them in the
/// window's own dictionary. Nothing else is touched, so it is cheap to call often.
/// </summary>
internal static class ChromeTheme
{
    static readonly (string Key, string Color)[] Light =
    [
        ("ChromeBrush", "#F3F6FA"),
        ("ChromeTextBrush", "#1B2533"),
        ("ChromeLineBrush", "#CBD4E1"),
        ("FieldBrush", "#FFFFFF")
    ];

    internal static void Apply(Window window, bool light)
    {
        var own = window.Resources;
        foreach (var (key, color) in Light)
        {
            // Only a real change writes, because every write re-resolves the references.
            bool overridden = own.Keys.OfType<string>().Contains(key);
            if (light && !overridden) own[key] = ManagedSettingsView.Brush(color);
            else if (!light && overridden) own.Remove(key);
        }
    }
}
