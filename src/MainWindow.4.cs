using System.Windows;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
}
