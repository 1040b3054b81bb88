/*
 * Builds the overlay for a page refused by policy: a dark border, collapsed at creation, holding a
 * centered, wrapping message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrowserSeguro;

internal static class PolicyBlockScreen
{
 internal const string Message="Este site foi bloqueado pela política de segurança da empresa";
 /// <summary>
 /// Each call returns a new element tree. Horizontal scrolling is disabled so the text, capped at
 /// 640 wide, wraps instead of overflowing.
 /// </summary>
 internal static Border Create()=>new()
 {
  Background=new SolidColorBrush(Color.FromRgb(14,23,39)),
  Visibility=Visibility.Collapsed,
  Child=new System.Windows.Controls.ScrollViewer
  {
   VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,
   HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled,
   VerticalContentAlignment=VerticalAlignment.Center,
   Content=new System.Windows.Controls.TextBlock
   {
    Text=Message,
    Foreground=Brushes.White,
    FontSize=20,
    TextAlignment=TextAlignment.Center,
    TextWrapping=TextWrapping.Wrap,
    Margin=new Thickness(24),
    MaxWidth=640,
    HorizontalAlignment=HorizontalAlignment.Center
   }
  }
 };
}
