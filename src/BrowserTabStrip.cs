using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrowserSeguro;

/// <summary>
/// Top strip while browsing: tabs, the new-tab button, a drag area and the caption buttons (the
/// window header is collapsed then). MainWindow sets its Background to the window colour.
/// </summary>
internal sealed class BrowserTabStrip : Border
{
    readonly Func<int, Task> activate;
    readonly Func<int, Task> close;
    readonly UniformGrid tabsPanel = new() { Rows = 1 };
    // The heavy star weight gives the tabs all the room up to their MaxWidth; the light column
    // after the plus button keeps the rest, at least 24 units, for dragging.
    readonly ColumnDefinition tabsColumn = new() { Width = new GridLength(1000, GridUnitType.Star) };

    internal BrowserTabStrip(MainWindow owner, Func<int, Task> activate, Func<int, Task> close, Action newTab)
    {
        this.activate = activate;
        this.close = close;
        Height = 34;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(tabsColumn);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 24 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tabsPanel.Margin = new Thickness(6, 4, 0, 0);
        grid.Children.Add(tabsPanel);
        var plus = BrowserToolbar.Icon("\uE710", "Nova guia", newTab);
        plus.Width = 30;
        plus.Height = 28;
        plus.Margin = new Thickness(4, 4, 0, 0);
        Grid.SetColumn(plus, 1);
        grid.Children.Add(plus);
        var controls = WindowFrame.Controls(owner);
        Grid.SetColumn(controls, 3);
        grid.Children.Add(controls);
        Child = grid;
        WindowFrame.EnableDrag(this, owner);
    }

    /// <summary>
    /// Rebuilds the tab buttons. A title is content only: the ToolTip is the URL, never the title,
    /// because every blank tab is titled "Nova guia" like the plus button.
    /// </summary>
    internal void Render(IReadOnlyList<PageEntry> tabs, int active)
    {
        tabsPanel.Children.Clear();
        tabsColumn.MaxWidth = tabs.Count * 200 + 6;
        for (int i = 0; i < tabs.Count; i++)
        {
            int index = i;
            var tab = new Button
            {
                Content = new TextBlock { Text = string.IsNullOrWhiteSpace(tabs[i].Title) ? "Nova guia" : tabs[i].Title, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 },
                ToolTip = tabs[i].Url.Length > 0 ? tabs[i].Url : null,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 0, 26, 0),
                MinHeight = 0,
                MinWidth = 0,
                Height = 30,
                Background = Brushes.Transparent,
                Foreground = ManagedSettingsView.Brush("#B8C6DA")
            };
            tab.Click += (_, _) => activate(index);
            var closeTab = BrowserToolbar.Icon("\uE711", "Fechar guia", () => close(index));
            closeTab.Width = closeTab.Height = 20;
            closeTab.Margin = new Thickness(0, 0, 4, 0);
            closeTab.HorizontalAlignment = HorizontalAlignment.Right;
            ((TextBlock)closeTab.Content).FontSize = 9;
            // The active tab takes the toolbar's colours, so it joins the toolbar below it.
            if (i == active)
            {
                tab.SetResourceReference(Control.BackgroundProperty, "ChromeBrush");
                tab.SetResourceReference(Control.ForegroundProperty, "ChromeTextBrush");
                closeTab.SetResourceReference(Control.ForegroundProperty, "ChromeTextBrush");
            }
            var cell = new Grid { Margin = new Thickness(0, 0, 2, 0) };
            cell.Children.Add(tab);
            cell.Children.Add(closeTab);
            tabsPanel.Children.Add(cell);
        }
    }
}
