using System.Windows;

namespace BrowserSeguro;

/// <summary>One settings category: Build runs each time the section is shown.</summary>
internal sealed record SettingsSection(string Title, string Glyph, string Description, Func<FrameworkElement> Build);
