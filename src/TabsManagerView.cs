using System.Windows;
using System.Windows.Controls;

namespace BrowserSeguro;

/// <summary>One card per tab: its group name (a compact 200x34 field), "Abrir" and "Fechar".</summary>
internal sealed class TabsManagerView : Grid
{
    private readonly List<PageEntry> tabs;
    private readonly Func<int, Task> activate;
    private readonly Func<int, Task> close;
    private readonly StackPanel rows = new();
    private int active;

    internal TabsManagerView(List<PageEntry> tabs, int active, Func<int, Task> activate, Func<int, Task> close)
    {
        this.tabs = tabs;
        this.active = active;
        this.activate = activate;
        this.close = close;
        Children.Add(rows);
        Render();
    }

    private void Render()
    {
        rows.Children.Clear();
        for (var i = 0; i < tabs.Count; i++)
        {
            var index = i;
            var current = index == active;
            var body = new StackPanel();
            var title = tabs[i].Title.Trim();
            body.Children.Add(new TextBlock { Text = (current ? "Guia atual · " : "") + (title.Length > 0 ? title : "Nova guia"), FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 6) });
            var controls = new WrapPanel();
            var group = new TextBox { Width = 200, Height = 34, Text = tabs[i].Group, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Nome do grupo", Margin = new Thickness(0, 0, 8, 4) };
            controls.Children.Add(group);
            void Add(string label, RoutedEventHandler click) => controls.Children.Add(new Button { Content = label, Margin = new Thickness(0, 0, 8, 4), Padding = new Thickness(12, 4, 12, 4) }.With(b => b.Click += click));
            // Saving only renames the group; the tab is neither activated nor reloaded.
            Add("Salvar grupo", (_, _) => { if (index < tabs.Count) tabs[index] = tabs[index] with { Group = group.Text.Trim() }; });
            Add("Abrir", async (_, _) => { await activate(index); active = index; Render(); });
            Add("Fechar", async (_, _) =>
            {
                await close(index);
                active = index < active ? active - 1 : Math.Min(active, tabs.Count - 1);
                Render();
            });
            body.Children.Add(controls);
            rows.Children.Add(new Border { Child = body, Background = ManagedSettingsView.Brush("#141E30"), BorderBrush = ManagedSettingsView.Brush(current ? "#4C8DFF" : "#33445E"),
                BorderThickness = new Thickness(current ? 2 : 1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8) });
        }
    }
}
