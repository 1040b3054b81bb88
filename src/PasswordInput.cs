using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrowserSeguro;

/// <summary>
/// Password field with an eye toggle inside it. Only one of the two boxes holds the secret at a
/// time: the toggle moves the text across and empties the other.
/// </summary>
internal sealed class PasswordInput : StackPanel
{
    readonly PasswordBox hidden = new();
    readonly TextBox shown = new() { Visibility = Visibility.Collapsed };
    readonly ToggleButton eye = new() { ToolTip = "Mostrar senha", Content = new TextBlock { Text = "\uE7B3", FontFamily = new FontFamily("Segoe MDL2 Assets") } };

    internal PasswordInput(string label)
    {
        Margin = new Thickness(8, 2, 8, 8);
        foreach (Control field in new Control[] { hidden, shown })
        {
            // The right padding keeps the text clear of the eye drawn over the field.
            field.Height = 34;
            field.Padding = new Thickness(8, 0, 38, 0);
            field.VerticalContentAlignment = VerticalAlignment.Center;
            field.Background = ManagedSettingsView.Brush("#0B1424");
            field.Foreground = Brushes.White;
            field.BorderBrush = ManagedSettingsView.Brush("#33445E");
            AutomationProperties.SetName(field, label);
        }
        hidden.CaretBrush = shown.CaretBrush = Brushes.White;
        eye.Width = 30;
        eye.Height = 28;
        eye.Margin = new Thickness(0, 0, 3, 0);
        eye.HorizontalAlignment = HorizontalAlignment.Right;
        eye.SetResourceReference(StyleProperty, "EyeToggleStyle");
        AutomationProperties.SetName(eye, "Mostrar senha");
        eye.Checked += (_, _) =>
        {
            shown.Text = hidden.Password;
            shown.Visibility = Visibility.Visible;
            hidden.Visibility = Visibility.Collapsed;
            hidden.Clear();
            eye.ToolTip = "Ocultar senha";
        };
        eye.Unchecked += (_, _) =>
        {
            hidden.Password = shown.Text;
            hidden.Visibility = Visibility.Visible;
            shown.Visibility = Visibility.Collapsed;
            shown.Clear();
            eye.ToolTip = "Mostrar senha";
        };
        var grid = new Grid();
        grid.Children.Add(hidden);
        grid.Children.Add(shown);
        grid.Children.Add(eye);
        Children.Add(grid);
    }

    internal string Password => eye.IsChecked == true ? shown.Text : hidden.Password;

    internal string Value => Password;

    /// <summary>Empties both boxes and hides the secret again.</summary>
    internal void Clear()
    {
        eye.IsChecked = false;
        hidden.Clear();
        shown.Clear();
    }
}
