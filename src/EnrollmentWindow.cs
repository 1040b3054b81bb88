/*
 * A window that collects a panel server address and an enrollment code and passes them to
 * RemotePolicy.Enroll. On success it clears the code, runs the changed callback and closes. On
 * failure it shows a message and keeps the window open. ResponsiveWindow reads a window's monitor
 * rectangles in physical pixels and converts them to WPF device-independent units, either to
 * report bounds or, through Fit, to shrink a window's size and minimum size to the work area once
 * its native handle exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrowserSeguro;

internal sealed class EnrollmentWindow : Window
{
    internal EnrollmentWindow(RemotePolicy remote, Action changed)
    {
        Title = "Vincular ao painel";
        Width = 540;
        Height = 390;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 320;
        MinHeight = 240;
        // The handler clamps the sizes set just above. For example, at 250% scaling a 1280x720
        // pixel work area is 512x288 units, so Width 540 becomes 512 and Height 390 becomes 288.
        ResponsiveWindow.Fit(this);
        Background = new SolidColorBrush(Color.FromRgb(14, 23, 39));
        Foreground = Brushes.White;
        FontSize = 14;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Browser_Seguro;component/Theme.xaml", UriKind.Relative) });
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Vincular este computador", FontSize = 24, Margin = new Thickness(0,0,0,16) });
        panel.Children.Add(new TextBlock { Text = "Endereço HTTPS do painel" });
        var server = new TextBox { Text = remote.Current?.ServerUrl ?? "https://painel.example/browser-admin/", Margin = new Thickness(0,8,0,14) };
        panel.Children.Add(server);
        panel.Children.Add(new TextBlock { Text = "Código de vínculo emitido no painel" });
        var code = new PasswordBox { Margin = new Thickness(0,8,0,14) };
        panel.Children.Add(code);
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
        var submit = new Button { Content = "Vincular computador" };
        submit.Click += async (_, _) =>
        {
            // Disabling the button blocks a second click from starting another Enroll while the
            // first is still awaited.
            submit.IsEnabled = false;
            try
            {
                await remote.Enroll(server.Text.Trim(), code.Password.Trim());
                code.Clear();
                changed();
                Close();
            }
            catch (Exception exception)
            {
                // The text of these two exception types is shown as given; any other exception
                // gets a generic connection message instead.
                result.Text = exception is FormatException or InvalidOperationException
                    ? exception.Message
                    : "Não foi possível acessar o painel. Verifique a conexão.";
            }
            finally
            {
                // This runs on both paths, so after a failure the user can correct the input and
                // retry.
                submit.IsEnabled = true;
            }
        };
        panel.Children.Add(submit);
        panel.Children.Add(result);
        // With horizontal scrolling disabled, the wrapped result text follows the window width;
        // vertical scrolling covers a window that Fit has made shorter than the panel.
        Content = new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }
}

internal static class ResponsiveWindow
{
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    internal static System.Windows.Rect MonitorBounds(Window window, bool workArea = false)
    {
        // Before SourceInitialized the handle is zero, and with no source or a failed lookup the
        // method falls back to SystemParameters.WorkArea.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (source?.CompositionTarget is null || !GetMonitorInfo(MonitorFromWindow(source.Handle, 2), ref info))
            return SystemParameters.WorkArea;
        // Both corners go through the inverse device transform, so the returned rectangle is in
        // WPF units rather than pixels.
        var inverse = source.CompositionTarget.TransformFromDevice;
        var bounds = workArea ? info.Work : info.Monitor;
        return new System.Windows.Rect(inverse.Transform(new Point(bounds.Left, bounds.Top)), inverse.Transform(new Point(bounds.Right, bounds.Bottom)));
    }

    internal static void Fit(Window window) => window.SourceInitialized += (_, _) =>
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (source?.CompositionTarget is null || !GetMonitorInfo(MonitorFromWindow(source.Handle, 2), ref info))
            return;
        var inverse = source.CompositionTarget.TransformFromDevice;
        // Transforming a Vector applies only the scale, which gives the work area's width and
        // height in WPF units.
        var size = inverse.Transform(new Vector(info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top));
        // Math.Min only ever lowers these values, so on a large monitor the sizes from the
        // constructor stay as they are.
        window.MinWidth = Math.Min(window.MinWidth, size.X);
        window.MinHeight = Math.Min(window.MinHeight, size.Y);
        window.Width = Math.Min(window.Width, size.X);
        window.Height = Math.Min(window.Height, size.Y);
    };

    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    /// <summary>
    /// This native pixel rectangle shares its name with System.Windows.Rect, which is why that type
    /// is written out in full above.
    /// </summary>
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }
}
