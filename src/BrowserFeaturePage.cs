/*
 * Hosts a titled feature page inside the main window, with a header holding a back button and a
 * scrollable body that the creator fills through the out parameter. Show and Close only pass the
 * page to the owner window. NotifyClosed does its work at most once: it empties every
 * PasswordInput found in the visual tree, then raises Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrowserSeguro
{
    internal sealed class BrowserFeaturePage : UserControl
    {
        private readonly MainWindow owner;
        private bool closed;

        internal string Title { get; }

        internal event EventHandler? Closed;

        internal BrowserFeaturePage(MainWindow owner, string title, out StackPanel body)
        {
            this.owner = owner;
            Title = title;
            // Registers the owner's dark scroll bar style under the ScrollBar type, so it acts as
            // the implicit style for every scroll bar on this page.
            Resources.Add(typeof(ScrollBar), owner.Resources["DarkScrollBarStyle"]);
            // Builds on the owner's implicit Button style, so page buttons keep its look but are
            // left-aligned, at least 32 tall and in 13-point text.
            var button = new Style(typeof(Button), (Style)owner.Resources[typeof(Button)]);
            button.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
            button.Setters.Add(new Setter(MinHeightProperty, 32.0));
            button.Setters.Add(new Setter(FontSizeProperty, 13.0));
            Resources.Add(typeof(Button), button);
            Background = ManagedSettingsView.Brush("#0E1727");
            Foreground = Brushes.White;
            var root = new DockPanel();
            var header = new DockPanel { Margin = new Thickness(12, 4, 12, 8) };
            header.Children.Add(BrowserToolbar.Icon("\uE72B", "Voltar à navegação", Close));
            header.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // The body is at most 960 wide, and the constructor hands it back so the caller can
            // add the page content.
            body = new StackPanel { Margin = new Thickness(20, 8, 20, 20), MaxWidth = 960, HorizontalAlignment = HorizontalAlignment.Stretch };
            root.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // Keeps the root at least 300 tall. A 200-tall page gives a 300 root, so the outer
            // viewer scrolls. A 700-tall page gives a 700 root, so the inner viewer scrolls the
            // body.
            SizeChanged += (_, _) => root.Height = Math.Max(300, ActualHeight);
            // Recalcula também quando a página é exibida, evitando medição inicial zero.
            Loaded += (_, _) => root.Height = Math.Max(300, ActualHeight);
        }

        internal void Show() => owner.ShowFeature(this);

        internal void Close() => owner.CloseFeature(this);

        internal void NotifyClosed()
        {
            // Later calls return at once, so the secrets are not cleared again and Closed is not
            // raised twice.
            if (closed)
                return;
            closed = true;
            ClearSecrets(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Walks the visual tree depth-first and recursively, so only children that are already in
        /// the visual tree are reached.
        /// </summary>
        private static void ClearSecrets(DependencyObject parent)
        {
            if (parent is PasswordInput input)
                input.Clear();
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                ClearSecrets(VisualTreeHelper.GetChild(parent, i));
        }
    }
}
