using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    private void ShowProfileSwitcher()
    {
        if (profileMenu is not null) { profileMenu.IsOpen = false; return; }
        var list = new StackPanel { Width = 180 };
        // A popup is outside the window's tree, so it takes the themed button style explicitly.
        list.Resources.Add(typeof(Button), Resources[typeof(Button)]);
        // Without a toolbar anchor the popup opens where the header's switch button was clicked.
        var menu = new Popup
        {
            Child = new Border { Child = list, Background = (Brush)Resources["PanelBrush"], BorderBrush = (Brush)Resources["LineBrush"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(4) },
            PlacementTarget = profileAnchor ?? windowHeader,
            Placement = profileAnchor is null ? PlacementMode.MousePoint : PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true
        };
        foreach (var (label, personal) in new[] { ("Pessoal", true), ("Trabalho", false) })
            list.Children.Add(Button(label, async (_, _) =>
            {
                menu.IsOpen = false;
                if (personal != personalProfile) await SwitchProfile(personal, true);
            }));
        // The field is set only while this popup is open.
        menu.Closed += (_, _) => { if (profileMenu == menu) profileMenu = null; };
        profileMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Switches profile inside this window: the current view is discarded and the other profile's
    /// storage, policy and gate take over. With open, the browser opens when no password is needed.
    /// </summary>
    private async Task SwitchProfile(bool personal, bool open)
    {
        if (switchingProfile) return;
        switchingProfile = true;
        try
        {
            SaveSessionSnapshot();
            // Disposes the view, clears the tabs and ends private mode.
            LockSession(discard: true);
            personalProfile = personal;
            profileFolder = previewProfileRoot is { } test ? test + (personal ? "-personal" : "") : Path.Combine(Vault.Folder, personal ? "webview-personal" : "webview");
            // The preview keeps its test state, which carries the policy under test.
            if (!previewMode) state = Vault.Load(personal);
            remote = new RemotePolicy(!previewMode && !personal);
            requireLocalPassword = previewMode || LocalPasswordAccess.Load(personal);
            // The header shows the new scope; it stays the first child of root.
            root.Children.Remove(windowHeader);
            windowHeader = WindowFrame.Header(this, ShowProfileSwitcher, personal ? "Pessoal" : "Trabalho");
            DockPanel.SetDock(windowHeader, Dock.Top);
            root.Children.Insert(0, windowHeader);
            // A personal profile that still has the default name is offered the editor on open.
            configureProfileOnOpen = open && personal && BrowserLibrary.Load(LibraryFile).Profile.Name == new UserProfile().Name;
            Title = "Browser Seguro";
            Gate();
            if (open)
            {
                await SyncPolicy();
                await TryOpenWithoutPassword();
            }
        }
        catch
        {
            Gate();
            status.Text = "Não foi possível abrir o perfil selecionado. Tente novamente.";
        }
        finally { switchingProfile = false; }
    }

    /// <summary>
    /// The current profile's card and a switch to the other profile, centred on the new-tab page.
    /// </summary>
    private FrameworkElement ProfileChoices()
    {
        var card = ProfileMenu.Card(library.Profile);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Children.Add(Button(personalProfile ? "Alternar para Trabalho" : "Alternar para Pessoal", async (_, _) => await SwitchProfile(!personalProfile, true)));
        return card;
    }
}
