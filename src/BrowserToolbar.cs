using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrowserSeguro;

internal static class BrowserToolbar
{
    static readonly FontFamily Glyphs = new("Segoe MDL2 Assets");

    /// <summary>Flat icon button; callers may replace its size, margin and content.</summary>
    internal static Button Icon(string glyph, string label, Action action)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = Glyphs, FontSize = 15 },
            ToolTip = label,
            Width = 34,
            Height = 32,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 1, 0),
            Background = Brushes.Transparent
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// One row: navigation buttons | address frame (takes the rest) | profile, switch and menu.
    /// Below 520 units the icons shrink to 24 and the switch button hides, so a 320-unit window
    /// still leaves 320 - 6 * 24 - 6 = 170 units for the address.
    /// </summary>
    internal static FrameworkElement Build(TextBox address, Button back, Button forward, Action reload, bool blockDownloads, bool blockExtensions, BrowserMenuActions actions, Window owner)
    {
        var refresh = Icon("\uE72C", "Atualizar página", reload);
        var home = Icon("\uE80F", "Página inicial", actions.Home);
        var left = Row(back, forward, refresh, home);

        // The address frame is address.Parent, so the suggestion list treats its overlay buttons
        // as inside the field. The TextBox is reused by every rebuild and leaves its old frame.
        (address.Parent as Panel)?.Children.Remove(address);
        var field = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1) };
        field.SetResourceReference(Border.BackgroundProperty, "FieldBrush");
        field.SetResourceReference(Border.BorderBrushProperty, "ChromeLineBrush");
        address.Background = Brushes.Transparent;
        address.BorderThickness = new Thickness(0);
        address.VerticalAlignment = VerticalAlignment.Center;
        address.SetResourceReference(Control.ForegroundProperty, "ChromeTextBrush");
        address.SetResourceReference(TextBoxBase.CaretBrushProperty, "ChromeTextBrush");
        AutomationProperties.SetName(address, "Endereço ou pesquisa");
        var starGlyph = new TextBlock { FontFamily = Glyphs, FontSize = 15 };
        void RefreshStar() => starGlyph.Text = actions.IsFavorite() ? "\uE735" : "\uE734";
        var star = Icon("", "Favoritar página", () => { actions.ToggleFavorite(); RefreshStar(); });
        star.Content = starGlyph;
        var ai = Icon("", "Modo IA · Gemini", actions.Ai);
        ai.Width = 84;
        ai.Height = 26;
        ai.Margin = new Thickness(0, 0, 4, 0);
        var aiLabel = new StackPanel { Orientation = Orientation.Horizontal };
        aiLabel.Children.Add(new TextBlock { Text = "\uE99A", FontFamily = Glyphs, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        aiLabel.Children.Add(new TextBlock { Text = "Modo IA", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        ai.Content = aiLabel;
        star.Width = 32;
        star.Height = 28;
        var overlay = Row(ai, star);
        overlay.HorizontalAlignment = HorizontalAlignment.Right;
        overlay.Margin = new Thickness(0, 0, 6, 0);
        // The AI button shows only while the suggestion list is open; the right padding keeps the
        // URL text clear of whatever is overlaid.
        void Expand(bool expanded)
        {
            ai.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            address.Padding = new Thickness(12, 6, expanded ? 138 : 48, 6);
        }
        Expand(false);
        actions.RegisterSearchExpansion(Expand);
        RefreshStar();
        actions.RegisterFavoriteRefresh(RefreshStar);
        var frame = new Grid { VerticalAlignment = VerticalAlignment.Center };
        frame.Children.Add(field);
        frame.Children.Add(address);
        frame.Children.Add(overlay);
        Grid.SetColumn(frame, 1);

        var profile = Icon("", "Perfil do Browser Seguro", actions.Profile);
        profile.Content = ProfileMenu.Avatar(actions.GetProfile(), 22);
        actions.RegisterProfileAnchor(profile);
        actions.RegisterProfileRefresh(() => profile.Content = ProfileMenu.Avatar(actions.GetProfile(), 22));
        var switcher = Icon(actions.ProfileScope == "Pessoal" ? "\uE77B" : "\uE821", "Alternar Pessoal / Trabalho", actions.SwitchProfile);
        var menu = Menu(actions, blockDownloads, blockExtensions);
        var more = Icon("\uE712", "Mais opções", () => menu.IsOpen = true);
        // The only toolbar button with a ContextMenu: it opens below the button on a click too.
        more.ContextMenu = menu;
        menu.PlacementTarget = more;
        menu.Placement = PlacementMode.Bottom;
        var right = Row(profile, switcher, more);
        Grid.SetColumn(right, 2);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        grid.Children.Add(frame);
        grid.Children.Add(right);
        var bar = new Border { Child = grid, BorderThickness = new Thickness(0, 0, 0, 1) };
        bar.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
        bar.SetResourceReference(Border.BorderBrushProperty, "ChromeLineBrush");
        var icons = new[] { back, forward, refresh, home, profile, switcher, more };
        foreach (var icon in icons.Append(star).Append(ai)) icon.SetResourceReference(Control.ForegroundProperty, "ChromeTextBrush");
        // The bar's width comes from the window, so resizing its children cannot feed back into it.
        // Normal: 12 padding + 7 * 36 icons + 12 frame margin, so the address gets width - 276.
        bar.SizeChanged += (_, e) =>
        {
            bool compact = e.NewSize.Width < 520;
            foreach (var icon in icons)
            {
                icon.Width = compact ? 24 : 34;
                icon.Height = compact ? 30 : 32;
                icon.Margin = new Thickness(compact ? 0 : 1, 0, compact ? 0 : 1, 0);
            }
            switcher.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            frame.Margin = new Thickness(compact ? 3 : 6, 0, compact ? 3 : 6, 0);
            bar.Padding = new Thickness(compact ? 0 : 6, compact ? 3 : 4, compact ? 0 : 6, compact ? 3 : 4);
        };
        return bar;
    }

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// The main menu. Entries that depend on the policy or on the page are re-enabled each time it
    /// opens, because both can change while the toolbar stays.
    /// </summary>
    static ContextMenu Menu(BrowserMenuActions actions, bool blockDownloads, bool blockExtensions)
    {
        var menu = new ContextMenu();
        MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Nova guia", actions.NewTab);
        Item("Nova janela", actions.NewWindow);
        var incognito = Item("Entrar / sair do modo anônimo", actions.Private);
        menu.Items.Add(new Separator());
        Item("Guias e grupos", actions.Tabs);
        var history = Item("Histórico", actions.History);
        Item("Favoritos", actions.Favorites);
        var bar = Item("Mostrar barra de favoritos", actions.ToggleFavoritesBar);
        bar.IsCheckable = true;
        var downloads = Item("Downloads", actions.Downloads);
        if (blockDownloads) downloads.Visibility = Visibility.Collapsed;
        var passwords = Item("Senhas e preenchimento automático", actions.Passwords);
        var extensions = Item("Extensões", actions.Extensions);
        if (blockExtensions) extensions.Visibility = Visibility.Collapsed;
        menu.Items.Add(new Separator());
        Item("Traduzir página", actions.Translate);
        var find = Item("Localizar nesta página", actions.Find);
        var print = Item("Imprimir…", actions.Print);
        var save = Item("Salvar página como…", actions.Save);
        var copy = Item("Copiar endereço", actions.CopyLink);
        menu.Items.Add(new Separator());
        Item("Diminuir zoom", () => actions.SetZoom(actions.GetZoom() - 0.1));
        Item("Aumentar zoom", () => actions.SetZoom(actions.GetZoom() + 0.1));
        Item("Redefinir zoom", () => actions.SetZoom(1));
        Item("Tela cheia", actions.FullScreen);
        var theme = Item("Tema claro", actions.ToggleTheme);
        menu.Items.Add(new Separator());
        Item("Perfil", actions.Profile);
        Item("Configurações", actions.Settings);
        Item("Procurar atualizações", actions.Updates);
        Item("Ajuda e sobre", actions.Help);
        menu.Items.Add(new Separator());
        Item("Bloquear sessão", actions.Lock);
        Item("Excluir dados de navegação", actions.Clear);
        menu.Opened += (_, _) =>
        {
            var policy = actions.Policy();
            bool page = actions.HasPage();
            print.IsEnabled = page && policy.AllowPrinting;
            save.IsEnabled = page && !policy.BlockDownloads;
            find.IsEnabled = copy.IsEnabled = page;
            incognito.IsEnabled = policy.AllowIncognito;
            passwords.IsEnabled = policy.AllowPasswordSaving || policy.AllowAutofill;
            history.IsEnabled = policy.AllowHistory && !actions.IsPrivate();
            downloads.IsEnabled = !policy.BlockDownloads;
            bar.IsChecked = actions.GetFavoritesBar();
            theme.Header = actions.LightMode() ? "Tema escuro" : "Tema claro";
        };
        return menu;
    }
}
