/*
 * Bundles the callbacks a browser menu calls into one immutable record, so the menu can reach the
 * host's actions without holding the host itself. The positional delegates must be passed at
 * construction. The init properties are optional: those without an initializer stay null unless
 * set, while the query delegates and ProfileScope fall back to the defaults shown.
 */
using System;
using System.Windows;

namespace BrowserSeguro;

internal sealed record BrowserMenuActions(
    Action Clear,
    Action Lock,
    Action Home,
    Action Downloads,
    Action Extensions,
    Action Updates,
    Action Find,
    Action Print,
    Action Save,
    Action CopyLink,
    Action FullScreen,
    Action Settings,
    Action Help,
    Action<double> SetZoom,
    Func<double> GetZoom,
    Func<bool> HasPage)
{
    internal Action Translate { get; init; }
    internal Action Ai { get; init; }
    /// <summary>
    /// Registration delegates take a callback from the menu for the host to call later.
    /// </summary>
    internal Action<Action<bool>> RegisterSearchExpansion { get; init; }
    internal Action NewTab { get; init; }
    internal Action Tabs { get; init; }
    internal Action NewWindow { get; init; }
    internal Action Private { get; init; }
    internal Action History { get; init; }
    internal Action Favorites { get; init; }
    internal Action ToggleFavorite { get; init; }
    /// <summary>
    /// The default answers false, so a menu built without this treats every page as not a favorite.
    /// </summary>
    internal Func<bool> IsFavorite { get; init; } = static () => false;
    internal Action<Action> RegisterFavoriteRefresh { get; init; }
    internal Action ToggleFavoritesBar { get; init; }
    internal Func<bool> GetFavoritesBar { get; init; } = static () => false;
    internal Action Passwords { get; init; }
    internal Action Profile { get; init; }
    internal Action ToggleTheme { get; init; }
    internal Func<bool> LightMode { get; init; } = static () => false;
    internal Action SwitchProfile { get; init; }
    internal string ProfileScope { get; init; } = "Trabalho";
    /// <summary>
    /// Each call of the default returns a new UserProfile instead of a shared one.
    /// </summary>
    internal Func<UserProfile> GetProfile { get; init; } = static () => new UserProfile();
    internal Action<Action> RegisterProfileRefresh { get; init; }
    internal Action<FrameworkElement> RegisterProfileAnchor { get; init; }
    /// <summary>
    /// Like GetProfile, each call of the default builds a fresh Policy.
    /// </summary>
    internal Func<Policy> Policy { get; init; } = static () => new Policy();
    internal Func<bool> IsPrivate { get; init; } = static () => false;
}
