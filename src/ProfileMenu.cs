/*
 * Builds the profile visuals. Avatar makes a round badge in the profile's colour with a white
 * vector shape inside, and Card stacks a 64-pixel avatar above the name and email line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrowserSeguro;

internal static class ProfileMenu
{
    /// <summary>
    /// A corner radius of half the size turns the square border into a circle. Uniform stretch
    /// keeps the shape's proportions within 62% by 72% of the badge.
    /// </summary>
    internal static Border Avatar(UserProfile profile,double size)=>new()
    {
        Width=size,
        Height=size,
        CornerRadius=new CornerRadius(size/2),
        Background=ManagedSettingsView.Brush(UserProfile.Colors[profile.Color]),
        Child=new Path
        {
            Data=Geometry.Parse("M12,2 A5,5 0 1 0 12,12 A5,5 0 1 0 12,2 M3,23 C3,12 21,12 21,23 Z"),
            Fill=Brushes.White,
            Width=size*.62,
            Height=size*.72,
            Stretch=Stretch.Uniform,
            HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center
        }
    };

    internal static StackPanel Card(UserProfile profile)
    {
        var stack=new StackPanel{Margin=new(12),MaxWidth=320};
        stack.Children.Add(Avatar(profile,64));
        stack.Children.Add(new TextBlock{Text=profile.Name,Foreground=Brushes.White,FontWeight=FontWeights.SemiBold,FontSize=18,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,4)});
        // An empty Email shows the local-profile label instead.
        stack.Children.Add(new TextBlock{Text=profile.Email.Length==0?"Perfil local":profile.Email,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Foreground=ManagedSettingsView.Brush("#A8B9CF"),FontSize=12});
        return stack;
    }
}
