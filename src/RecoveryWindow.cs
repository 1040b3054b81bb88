/*
 * Builds, in code, the dialog shown when the company requires a newer browser version. The
 * required version comes from the current remote record's policy and is passed to the caller's
 * recover callback when the user clicks "Atualizar agora". Progress and any error message appear
 * in a paragraph below the buttons. The window never installs anything itself; in CheckUpdates the
 * callback refuses a latest release older than the required one and otherwise installs it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrowserSeguro;

/// <summary>
/// Shown when the company requires a newer browser version; "Atualizar agora" hands that
/// version to the caller, which downloads and installs it.
/// </summary>
internal sealed class RecoveryWindow : Window
{
    internal RecoveryWindow(RemotePolicy remote, Func<string, Task> recover)
    {
        // Empty when there is no current record or it carries no minimum version; the version line
        // then reads "não informada".
        var required = remote.Current?.Policy.MinimumBrowserVersion ?? "";
        Title = "Atualização obrigatória";
        Width = 480;
        Height = 420;
        MinWidth = 320;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResponsiveWindow.Fit(this);
        Background = ManagedSettingsView.Brush("#0E1727");
        Foreground = Brushes.White;
        FontSize = 14;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Browser_Seguro;component/Theme.xaml", UriKind.Relative) });
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Atualização obrigatória", FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(ManagedSettingsView.Paragraph("A empresa exige uma versão mais recente do Browser Seguro para continuar usando o perfil de trabalho.", false));
        panel.Children.Add(ManagedSettingsView.Paragraph("Versão instalada: " + RemotePolicy.AppVersion, true));
        panel.Children.Add(ManagedSettingsView.Paragraph("Versão exigida: " + (required.Length > 0 ? required : "não informada"), true));
        panel.Children.Add(ManagedSettingsView.Paragraph("Salve seu trabalho: o navegador será fechado para instalar a atualização.", true));
        var result = ManagedSettingsView.Paragraph("", false);
        // Enabled only when a required version is known, so recover is never called with an empty
        // string; the finally block below re-enables only a button that started enabled.
        var update = new Button { Content = "Atualizar agora", IsEnabled = required.Length > 0, Margin = new Thickness(0, 8, 8, 0) };
        update.Click += async (_, _) =>
        {
            // Disabled while the update runs; a failure is shown here and allows another try.
            update.IsEnabled = false;
            result.Text = "Baixando e verificando a atualização…";
            try
            {
                // On success InstallUpdate shuts the application down, so the text is cleared only
                // when the callback returns without closing.
                await recover(required);
                result.Text = "";
            }
            catch (Exception exception) { result.Text = exception.Message; }
            finally { update.IsEnabled = true; }
        };
        var buttons = new WrapPanel();
        buttons.Children.Add(update);
        buttons.Children.Add(new Button { Content = "Fechar", Margin = new Thickness(0, 8, 8, 0) }.With(b => b.Click += (_, _) => Close()));
        panel.Children.Add(buttons);
        // Added after the buttons, so progress and errors appear under them.
        panel.Children.Add(result);
        // The window content is the scroll viewer itself, so small windows scroll instead of
        // cutting off the buttons.
        Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
