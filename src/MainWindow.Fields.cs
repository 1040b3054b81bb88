using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // Window chrome built once; the constructor uses these before it assigns anything else.
    readonly DockPanel root = new();
    readonly ContentControl content = new();
    readonly TextBlock status = new();
    readonly TextBox address = new() { TextWrapping = TextWrapping.NoWrap, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed };
    FrameworkElement windowHeader;

    // The browser surface: OpenBrowser rebuilds it and LockSession drops it.
    WebView2? browser;
    Grid? browserViewport;
    Grid? newTabSurface;
    Grid? protectedShell;
    ContentControl? gateOverlay;
    Border? policyBlockScreen;
    BrowserTabStrip? tabStrip;
    ScrollViewer? favoritesBar;
    AddressSuggestionsPopup? addressSuggestions;
    ManagedSettingsView? embeddedSettings;
    BrowserFeaturePage? embeddedFeature;
    Popup? profileMenu;
    FrameworkElement? profileAnchor;
    Button backButton = null!;
    Button forwardButton = null!;
    Action? refreshFavoriteStar;
    Action? refreshProfileAvatar;
    Action<bool>? setSearchExpanded;

    // Profile, policy and storage.
    readonly bool previewMode;
    readonly string? previewProfileRoot;
    bool personalProfile;
    string profileFolder;
    RemotePolicy remote = new(false);
    State? state;
    // An unverified work profile reaches nothing: corporate mode with no allowed site.
    readonly Policy fallbackPolicy = new() { Corporate = true };
    readonly Policy standalonePolicy = Policy.LocalPersonal();
    BrowserLibrary library = new();
    bool requireLocalPassword;
    bool configurationReady;

    // Session and tabs.
    readonly List<PageEntry> tabs = [];
    int activeTab;
    bool incognito;
    bool sessionLocked;
    bool busy;
    bool switchingProfile;
    bool restoreTabsOnOpen;
    bool configureProfileOnOpen;
    object? retainedContent;
    Task sessionSuspension = Task.CompletedTask;
    int generation;
    int tabOperation;
    ulong? allowedNavigation;
    readonly List<CoreWebView2DownloadOperation> downloads = [];
    string? testDownloadPath;

    // Idle lock and timers.
    readonly SessionActivity activity = new();
    uint? lastNativeInput;
    long vaultUntil;
    long lastChromeTheme;
    readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(5) };
    readonly DispatcherTimer policyTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    readonly DispatcherTimer inventoryTimer = new() { Interval = TimeSpan.FromHours(1) };

    // Window placement saved while in full screen.
    bool fullScreen;
    Rect savedBounds;
    WindowState savedWindowState;

    /// <summary>
    /// Extension ids that the WebView2 runtime itself enables. None is known, so every enabled
    /// extension must be on the policy's approved list.
    /// </summary>
    static readonly HashSet<string> RuntimeExtensions = [];
}
