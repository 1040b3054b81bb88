/*
 * Builds a borderless frame for WPF windows. Attach replaces the system chrome with a WindowChrome
 * that has no caption area and, when given a surface, keeps that surface inset while the window is
 * maximized. Header assembles a title strip whose text binds to the window's Title, followed by an
 * optional profile switch button and the minimize, maximize and close buttons from Controls.
 * EnableDrag gives the strip its dragging and double-click behavior. Both the maximize button and
 * the double click go through ToggleMaximize, and every button glyph is a geometry string drawn by
 * Path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace BrowserSeguro;

static class WindowFrame
{
    internal static void Attach(Window window, FrameworkElement? surface = null)
    {
        // A CaptionHeight of 0 leaves no native caption area, so moving the window relies on
        // EnableDrag, while the 6-unit resize border keeps edge resizing.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        // Without a surface only the chrome is applied and no margin handlers are registered.
        if (surface is null) return;
        void margin()
        {
            if (window.WindowState != WindowState.Maximized)
            {
                surface.Margin = new Thickness(0);
                return;
            }
            var source = PresentationSource.FromVisual(window);
            // Before load, or without a composition target, the device transform is unavailable,
            // so the margin stays as it is until a later event recomputes it.
            if (source?.CompositionTarget is null || !window.IsLoaded) return;
            var fromDevice = source.CompositionTarget.TransformFromDevice;
            // The window's top-left and bottom-right screen corners are converted with the
            // composition target's TransformFromDevice before being compared with the work area.
            var screen = fromDevice.Transform(window.PointToScreen(default));
            var screenBottom = fromDevice.Transform(window.PointToScreen(
                new Point(window.ActualWidth, window.ActualHeight)));
            // For example, a maximized window whose corner sits at screen (-7,-7) over a work area
            // starting at (0,0) gets left and top margins of 7, and any negative difference is
            // clamped to 0.
            var workArea = ResponsiveWindow.MonitorBounds(window, true);
            // While maximized, inset the surface by the parts of the window
            // that lie outside the monitor's work area.
            surface.Margin = new Thickness(
                System.Math.Max(0, workArea.Left - screen.X),
                System.Math.Max(0, workArea.Top - screen.Y),
                System.Math.Max(0, screenBottom.X - workArea.Right),
                System.Math.Max(0, screenBottom.Y - workArea.Bottom));
        }
        // The margin is recomputed on state change, resize and load, because a maximized window's
        // position or size can change in any of these cases.
        window.StateChanged += (_, _) => margin();
        window.SizeChanged += (_, _) => margin();
        window.Loaded += (_, _) => margin();
    }

    internal static StackPanel Controls(Window window)
    {
        // Each caption button reuses the toolbar icon button but replaces its content with a
        // stroked path and fixes its size at 36 by 32.
        Button Control(string geometry, string label, System.Action action)
        {
            var button = BrowserToolbar.Icon("", label, action);
            button.Width = 36; button.Height = 32; button.Margin = new(0);
            button.Content = Path(geometry);
            return button;
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Control("M1,6 L11,6", "Minimizar janela", () => SystemCommands.MinimizeWindow(window)));
        Button maximize = Control("M1,1 L11,1 L11,11 L1,11 Z", "Maximizar janela", () => ToggleMaximize(window));
        // The geometry (single vs restore glyph) and tooltip are chosen from
        // the window state at display time, not hardcoded.
        void Sync(object? sender, System.EventArgs args)
        {
            bool maximized = window.WindowState == WindowState.Maximized;
            maximize.Content = Path(maximized
                ? "M3,1 L11,1 L11,9 M1,3 L9,3 L9,11 L1,11 Z"
                : "M1,1 L11,1 L11,11 L1,11 Z");
            string label = maximized ? "Restaurar janela" : "Maximizar janela";
            maximize.ToolTip = label;
            System.Windows.Automation.AutomationProperties.SetName(maximize, label);
        }
        // Sync is subscribed only while the panel is loaded and removed on unload, so a detached
        // panel stops receiving the window's events, and the immediate call sets the glyph for the
        // current state.
        panel.Loaded += (_, _) => { window.StateChanged += Sync; Sync(null, System.EventArgs.Empty); };
        panel.Unloaded += (_, _) => window.StateChanged -= Sync;
        panel.Children.Add(maximize);
        var close = Control("M1,1 L11,11 M11,1 L1,11", "Fechar janela", window.Close);
        close.Tag = "close";
        panel.Children.Add(close);
        return panel;
    }

    internal static void ToggleMaximize(Window window)
    {
        // MainWindow handles its own toggle, while other windows switch between Normal and
        // Maximized, with a minimized window going to Maximized.
        if (window is MainWindow browser) browser.ToggleMaximize();
        else window.WindowState = window.WindowState == WindowState.Maximized
                                    ? WindowState.Normal : WindowState.Maximized;
    }

    internal static void EnableDrag(FrameworkElement surface, Window window)
    {
        surface.MouseLeftButtonDown += (_, e) =>
        {
            // Walking up from the clicked element toward the surface, a hit on or inside a button,
            // text box or password box returns early so that control keeps the click.
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null && source != surface)
            {
                if (source is ButtonBase or TextBoxBase or PasswordBox) return;
                // Elements that are not visuals, such as text content, have no visual parent, so
                // their logical parent is used.
                source = source is Visual
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            // The Pressed check guards DragMove, which needs the left button down, and windows
            // with ResizeMode NoResize are never dragged.
            if (e.ClickCount == 2) ToggleMaximize(window);
            else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                     && window.ResizeMode != ResizeMode.NoResize) window.DragMove();
        };
    }

    /// <summary>Title strip with native drag behavior and caption buttons.</summary>
    internal static FrameworkElement Header(Window window,
                                            System.Action? switchProfile = null,
                                            string scope = "")
    {
        // The first column stretches for the title and the second auto-sizes to the buttons.
        var bar = new Grid
        {
            Background = window.Background,
            Margin = new Thickness(6, 0, 0, 0),
            MinHeight = 34
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var title = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = window });
        bar.Children.Add(title);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        if (switchProfile is not null)
        {
            var switchButton = new Button
            {
                Content = new TextBlock { Text = scope == "Pessoal" ? "\uE77B" : "\uE821", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 17 },
                ToolTip = "Alternar Pessoal / Trabalho",
                MinHeight = 0,
                Padding = new Thickness(6),
                FontSize = 11
            };
            switchButton.Click += (_, _) => switchProfile();
            controls.Children.Add(switchButton);
        }
        controls.Children.Add(Controls(window));                     // minimize / maximize / close
        Grid.SetColumn(controls, 1);
        bar.Children.Add(controls);
        EnableDrag(bar, window);
        return bar;
    }

    /// <summary>
    /// With Stretch None the geometry is drawn at its own coordinates inside the 12-unit box, and
    /// Geometry.Parse throws on malformed path markup.
    /// </summary>
    internal static Path Path(string geometry) => new()
    {
        Data = System.Windows.Media.Geometry.Parse(geometry),
        Width = 12,
        Height = 12,
        Stretch = Stretch.None,
        Stroke = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(234, 240, 252)),
        StrokeThickness = 1.1,
        SnapsToDevicePixels = true,
        UseLayoutRounding = true
    };
}
