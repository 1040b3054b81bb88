/*
 * A settings screen with a top bar (back button, title, search box), a navigation column or row
 * holding one button per section, and a page area for the chosen section. Each navigation button
 * stores its SettingsSection in Tag, which both Filter and Select read to hide links and highlight
 * the current one. Select rebuilds the page from the section's Build every time, and Filter hides
 * links that don't match and switches to the first match once the current section stops matching.
 * Fit moves the navigation between a left column and a top row whenever the view is resized.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrowserSeguro;

internal sealed class ManagedSettingsView : UserControl
{
    /// <summary>
    /// Loaded reads sections[0], so an empty list throws when the view loads.
    /// </summary>
    private readonly IReadOnlyList<SettingsSection> sections;
    private readonly int revision;
    private readonly bool managed;
    private readonly StackPanel nav = new();
    private readonly ScrollViewer navScroll;
    /// <summary>
    /// Null while a search matches nothing, which lets the next matching search select its first
    /// hit.
    /// </summary>
    private SettingsSection? current;

    internal ScrollViewer Page { get; } = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal TextBox Search { get; } = new() { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Pesquisar configurações" };

    internal ManagedSettingsView(IReadOnlyList<SettingsSection> sections, int revision, Action close, bool managed)
    {
        this.sections = sections;
        this.revision = revision;
        this.managed = managed;
        Background = Brush("#0E1727");
        Foreground = Brushes.White;
        // The top bar has a fixed height so that, with the compact navigation below it, the page
        // keeps most of a 220-unit-high view.
        var top = new DockPanel { Height = 40, Margin = new Thickness(8, 4, 12, 2) };
        top.Children.Add(BrowserToolbar.Icon("\uE72B", "Voltar à navegação", close));
        AutomationProperties.SetName(Search, "Pesquisar configurações");
        Search.TextChanged += (_, _) => Filter();
        // The title TextBlock is added last, so the DockPanel's default last-child fill gives it
        // the space between the back icon and the search box.
        DockPanel.SetDock(Search, Dock.Right);
        top.Children.Add(Search);
        top.Children.Add(new TextBlock { Text = "Configurações", FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 8, 0) });
        DockPanel.SetDock(top, Dock.Top);
        foreach (var section in sections)
        {
            var item = new DockPanel();
            item.Children.Add(new TextBlock { Text = section.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, Width = 28, VerticalAlignment = VerticalAlignment.Center });
            item.Children.Add(new TextBlock { Text = section.Title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            var link = new Button { Content = item, Tag = section, Foreground = Brushes.White, BorderThickness = new Thickness(0), Margin = new Thickness(2),
                Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(link, section.Title);
            link.Click += (_, _) => Select(section.Title);
            nav.Children.Add(link);
        }
        navScroll = new ScrollViewer { Content = nav };
        var root = new DockPanel();
        root.Children.Add(top);
        root.Children.Add(navScroll);
        // Page is added last so it fills whatever the navigation, docked by Fit, leaves over.
        root.Children.Add(Page);
        Content = root;
        // Width 0 applies the narrow layout before the first size event; the search box starts at
        // the 100 floor.
        Fit(0);
        SizeChanged += (_, e) => Fit(e.NewSize.Width);
        // The builders may read this view, which only exists once the constructor returns, so
        // the first section is built on load unless a caller already selected one.
        Loaded += (_, _) =>
        {
            // A caller that already called Select keeps its section instead of the first one.
            if (Page.Content is null) Select(sections[0].Title);
            // Stored under the ScrollBar type key, the style becomes the implicit style for every
            // scroll bar inside this view.
            if (TryFindResource("DarkScrollBarStyle") is Style scrollBar) Resources[typeof(ScrollBar)] = scrollBar;
        };
    }

    /// <summary>Wide: a vertical list beside the page. Narrow: one scrolling row above it.</summary>
    private void Fit(double width)
    {
        var wide = width >= 720;
        // Examples: width 400 gives 200, width 1000 is capped at 320, and width 250 is raised to
        // 100.
        Search.Width = Math.Clamp(width - 200, 100, 320);
        DockPanel.SetDock(navScroll, wide ? Dock.Left : Dock.Top);
        nav.Orientation = wide ? Orientation.Vertical : Orientation.Horizontal;
        navScroll.Width = wide ? 270 : double.NaN;
        // In the narrow layout the row is capped at 56 units and scrolls sideways instead of
        // taking page height.
        navScroll.MaxHeight = wide ? double.PositiveInfinity : 56;
        navScroll.Margin = wide ? new Thickness(8, 4, 0, 8) : new Thickness(8, 0, 8, 0);
        navScroll.HorizontalScrollBarVisibility = wide ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        navScroll.VerticalScrollBarVisibility = wide ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
    }

    private static bool Matches(SettingsSection section, string text)
    {
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        // IgnoreNonSpace drops accents, so "configuracoes" finds "Configurações"; an empty search
        // returns index 0 and matches every section.
        const CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        return compare.IndexOf(section.Title, text, options) >= 0 || compare.IndexOf(section.Description, text, options) >= 0;
    }

    private void Filter()
    {
        var text = Search.Text.Trim();
        SettingsSection? first = null;
        // The cast holds because the constructor adds only Buttons to nav.
        foreach (Button link in nav.Children)
        {
            var section = (SettingsSection)link.Tag;
            var match = Matches(section, text);
            link.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            // The first match follows navigation order, not match quality.
            if (match) first ??= section;
        }
        if (first is null)
        {
            // Clearing current makes the next search that matches anything select its first hit.
            current = null;
            Page.Content = new StackPanel { Margin = new Thickness(16, 12, 16, 16), Children = { Paragraph("Nenhuma configuração encontrada para “" + text + "”.", true) } };
        }
        else if (current is null || !Matches(current, text))
            Select(first.Title);
    }

    /// <summary>Builds the section again on every call, so it always shows the saved values.</summary>
    internal void Select(string title)
    {
        // First throws when no section has this title, and picks the earliest one if titles
        // repeat.
        current = sections.First(s => s.Title == title);
        foreach (Button link in nav.Children)
        {
            // Sections are compared by reference, so the Tag must be the same instance held in
            // sections.
            var selected = ReferenceEquals(link.Tag, current);
            link.Background = selected ? Brush("#263750") : Brushes.Transparent;
            link.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
        var page = new StackPanel { Margin = new Thickness(16, 12, 16, 16), MaxWidth = 880 };
        page.Children.Add(new TextBlock { Text = current.Title, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        page.Children.Add(Paragraph(current.Description, true));
        if (managed)
            page.Children.Add(new TextBlock { Text = "Gerenciado pela empresa · política v" + revision, Foreground = Brush("#7FB3FF"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        // Build runs again on each call, so controls from an earlier visit are discarded.
        page.Children.Add(current.Build());
        Page.Content = page;
        // Without this, a new section would open at the scroll offset of the previous one.
        Page.ScrollToTop();
    }

    /// <summary>
    /// ConvertFromString throws on text it cannot parse as a color; each call returns a new brush.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    internal static TextBlock Paragraph(string text, bool muted) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = muted ? Brush("#A8B9CF") : Brushes.White,
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>A dark card; an empty description adds no line.</summary>
    internal static Border Card(string title, string description, UIElement content)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
        // An empty description adds no paragraph, so the content sits right under the title.
        if (description.Length > 0) body.Children.Add(Paragraph(description, true));
        body.Children.Add(content);
        return new Border { Background = Brush("#141E30"), BorderBrush = Brush("#33445E"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12), Child = body };
    }
}
