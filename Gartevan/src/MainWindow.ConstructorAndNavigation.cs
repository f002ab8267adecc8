/*
 * Builds and wires the main shell window. The constructor sizes and centres the window, sets up
 * the custom title bar, and picks a start page from command-line flags. When the root loads, it
 * runs desktop, account, deletion-confirmation and auto-connect setup before starting the refresh
 * timers. Navigate is the single path for changing pages: it stops page-specific work, makes
 * outstanding operations scopes stale, updates the sidebar highlight and builds the new content.
 * The closing handler can cancel a close to hide to the tray, wait for an update, or stop
 * downloads and the VPN, and then calls Close again with closingAllowed set.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Browser;
using Gartevan.Presentation.Shell;
using System.Runtime.InteropServices;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Raises ColorValuesChanged when system colours change; the handler is detached in Closed so
    /// the window is not kept reachable after it closes.
    /// </summary>
    readonly Windows.UI.ViewManagement.UISettings appearanceSystem = new();
    DesktopHotkeyPreferences hotkeyPreferences = new(false, null);
    readonly ShellState state = new();
    Button[] nav = [];
    /// <summary>
    /// Started only after the startup sequence in the Loaded handler finishes, so periodic
    /// refreshes never overlap account initialization.
    /// </summary>
    readonly DispatcherTimer accountTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly HashSet<string> handledPromotionSlots = new();
    /// <summary>
    /// Polls the tunnel service every two seconds and drives the connected-time clock on the VPN
    /// page.
    /// </summary>
    readonly DispatcherTimer vpnTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    string membershipTier = "platinum";
    string preferredPaymentChannel = "usdt";
    string nodeFilter = "all";
    string nodeSearch = "", nodeAreaFilter = "all";
    string nodeSelectionName = "自动极速";
    BusinessNotice nodeSelectionCaption = new("自动极速");
    DesktopPreferences desktopPreferences = new(false, true, "zh-CN", "light");
    DesktopPreferencesStore desktopPreferencesStore = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "preferences.json"));
    string settingsSection = "连接与安全";
    readonly SpeedtestHistory speedtestHistory = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "Speedtest"));
    readonly DispatcherTimer usageTimer = new();
    /// <summary>
    /// Reset on every activation change, so recorded usage is measured from the last foreground or
    /// background switch.
    /// </summary>
    long usageTick = System.Diagnostics.Stopwatch.GetTimestamp();

    public MainWindow(string[] args)
    {
        this.args = args;
        // The VPN controller gets lambdas rather than values, so it reads the current account and
        // the account client's clock at each call and falls back to UTC before the client exists.
        vpn = new(new TunnelPipeClient(Path.Combine(AppContext.BaseDirectory, "..", "GartevanService.exe")), () => account, () => accountClient?.Now ?? DateTimeOffset.UtcNow);
        InitializeComponent();
        WindowsClientText.RegisterRoot(Root);
        appearanceSystem.ColorValuesChanged += SystemAppearanceChanged;
        // Text binding and appearance need the visual tree, so they are applied once the root has
        // loaded rather than here.
        Root.Loaded += delegate
        {
            BindShellText();
            ApplyDesktopAppearance();
        };
        Title = "BYD浏览器";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Resources", "priralor.ico"));
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // DPI over 96 gives the scale; at 144 DPI it is 1.5, so the 1280×800 target becomes
        // 1920×1200 physical pixels, capped at the work area minus 32.
        var scale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96d;
        var width = Math.Min((int)(1280 * scale), display.Width - 32);
        var height = Math.Min((int)(800 * scale), display.Height - 32);
        // The work area can start at a non-zero X or Y on a secondary monitor, so its origin is
        // added to the centring offset.
        AppWindow.MoveAndResize(new(display.X + (display.Width - width) / 2, display.Y + (display.Height - height) / 2, width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 1000;
            presenter.PreferredMinimumHeight = 680;
        }
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleDrag);
        InitializeBrowserFullscreen();
        InitializeBrowserPictureInPicture();
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 0x5B, 0x6C, 0x86);
        nav = [BrowserNav, FavoritesNav, VpnNav, AccountNav, MembershipNav];
        // width/scale is the logical width; at 1.5 scale on a 1600-pixel-wide work area, width is
        // 1568 and the logical width about 1045, so the sidebar is toggled once to start narrow.
        if (width / scale < 1100) OnCollapse(CollapseButton, new());
        Root.SizeChanged += (_, _) =>
        {
            UpdateTitleLayout();
            // The membership page lays out in one column below 960 logical pixels of content. The
            // page is rebuilt only when the current grid disagrees: at 1200 wide with a 232
            // sidebar, 968 is not narrow, so a one-column grid triggers a rebuild.
            if (state.Route == ShellRoute.Membership && PageHost.Content is ScrollViewer { Content: Grid columns } && Root.ActualWidth - SidebarColumn.Width.Value < 960 != (columns.ColumnDefinitions.Count == 1)) Navigate(ShellRoute.Membership);
        };
        KeyboardAccelerator focusSearch = new() { Key = Windows.System.VirtualKey.K, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        // Ctrl+K jumps to the browser and focuses its address box, creating the browser view if it
        // does not exist yet.
        focusSearch.Invoked += (_, e) => { Navigate(ShellRoute.Browser); browser?.FocusAddress(); e.Handled = true; };
        Root.KeyboardAccelerators.Add(focusSearch);
        // If both preview flags are present, the membership flag wins; without either flag, the
        // window opens on the VPN page.
        Navigate(Array.IndexOf(args, "--preview-membership") >= 0 ? ShellRoute.Membership : Array.IndexOf(args, "--preview-browser") >= 0 ? ShellRoute.Browser : ShellRoute.Vpn);
        Root.Loaded += OnLoaded;
        Root.Loaded += async (_, _) =>
        {
            // Disables the sidebar redeem and orders actions through CanOpenSidebarAccountActions
            // until startup finishes or fails.
            accountBusy = true;
            try
            {
                await InitializeDesktop();
                var store = new WindowsSecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "Secure"));
                var identity = new DeviceIdentity(store);
                // The API base can be overridden by an environment variable; requests carry the
                // device identity, build information and the current UI language.
                var api = new ApiClient(new Uri(Environment.GetEnvironmentVariable("GARTEVAN_API_BASE") ?? "https://api.client.example/"), identity, ClientBuild.Version, ClientBuild.Build) { LanguageTag = WindowsClientText.Language };
                await InitializeAccountAsync(api, identity, store, MachineFingerprint.ReadWindows);
                // A pending account deletion must be confirmed before auto-connect, so the VPN
                // does not start for an account being removed.
                if (account?.HasPendingDeletion == true) await ConfirmAccountDeletionAsync();
                await RunStartupAutoConnect();
                await ShowTrialEndedIfNeeded();
            }
            catch (Exception error) { SetLocalAccountNotice(AccountError(error)); }
            finally { accountBusy = false; }
            // Rebuilds the current page so it reflects the account data loaded above.
            Navigate(state.Route);
            accountTimer.Start();
            await RefreshBrowserSearchAsync();
            await RefreshPromotions("launch");
        };
        // Each tick awaits account, search and promotion refreshes one after another, so a slow
        // account call delays the other two.
        accountTimer.Tick += async (_, _) => { await RefreshAccount(); await RefreshBrowserSearchAsync(); await RefreshPromotions("launch"); };
        vpn.Changed += UpdateUsageVPN;
        vpn.Changed += UpdateVpnPresentation;
        vpn.Changed += CancelSpeedtest;
        vpn.Changed += () =>
        {
            notificationArea?.Refresh();
            // The settings page is rebuilt to show the new VPN state, except while a settings save
            // is in progress, so the page is not replaced mid-save.
            if (state.Route == ShellRoute.Settings && !desktopSaving) Navigate(ShellRoute.Settings);
        };
        vpnTimer.Tick += async (_, _) =>
        {
            await vpn.PollAsync();
            if (state.Route == ShellRoute.Vpn)
            {
                UpdateVpnPresentation();
                if (vpnClock is not null) vpnClock.Text = vpn.Connected && vpn.Since is { } since ? (DateTimeOffset.UtcNow - since).ToString(@"hh\:mm\:ss") : "00:00:00";
                // The trial countdown updates only for a signed-in non-member whose trial status
                // is active.
                if (trialClock is not null && account?.Current is { Subscription.IsMember: false } user && user.Trial is { Status: "active" }) PresentTrialClock();
            }
        };
        vpnTimer.Start();
        usageTimer.Interval = TimeSpan.FromSeconds(30);
        usageTimer.Tick += async (_, _) => await RecordUsageAsync();
        usageTimer.Start();
        AppWindow.Closing += async (_, e) =>
        {
            // Media, recording, search and speedtest work are stopped on every close attempt, even
            // when the close is cancelled below.
            browser?.ExitVideoPictureInPicture(true); browser?.ExitVideoFullscreen(); CancelBrowserRecording(); CancelBrowserSearch(); CancelSpeedtest();
            if (updateBusy)
            {
                e.Cancel = true;
                desktopNotice = "更新进行中，请等待安装器结束。";
                return;
            }
            // A plain window close hides to the tray only when that preference is on and the tray
            // icon is installed; an explicit quit or a second, allowed Close skips this.
            if (!closingAllowed && !explicitQuit && desktopPreferences.CloseToTray && notificationArea?.Installed == true)
            {
                e.Cancel = true;
                AppWindow.Hide();
                return;
            }
            // closingAllowed is set just before the handler calls Close itself, so that second
            // pass goes straight through.
            if (closingAllowed) return;
            if (backgroundDownloads is not null)
            {
                e.Cancel = true;
                // Repeated close requests while the first shutdown is still awaiting are cancelled
                // and ignored.
                if (backgroundDownloadClosePending) return;
                backgroundDownloadClosePending = true;
                try
                {
                    // A VPN operation in flight cannot be interrupted safely, so the quit is
                    // abandoned and the account page explains why.
                    if (vpn.Busy)
                    {
                        explicitQuit = false;
                        SetLocalAccountNotice("VPN 操作进行中，请稍后再退出。");
                        RestoreFromTray();
                        Navigate(ShellRoute.Account);
                        return;
                    }
                    if (vpn.Connected) await vpn.DisconnectAsync();
                    await backgroundDownloads.StopAsync();
                    closingAllowed = true;
                    Close();
                }
                catch (Exception)
                {
                    explicitQuit = false;
                    // If stopping failed, downloads are allowed to continue. A failure to resume
                    // them is swallowed so the notice below is still shown.
                    try { await backgroundDownloads.ResumeAdmissionAsync(); }
                    catch (Exception) { }
                    SetLocalAccountNotice("后台下载或 VPN 尚未停止，请稍后再退出。");
                    RestoreFromTray();
                    Navigate(ShellRoute.Account);
                }
                finally { backgroundDownloadClosePending = false; }
                return;
            }
            // Without downloads, a close proceeds at once unless the VPN is connected or busy.
            if (!vpn.Connected && !vpn.Busy) return;
            e.Cancel = true;
            try
            {
                if (vpn.Busy)
                {
                    explicitQuit = false;
                    SetLocalAccountNotice("VPN 操作进行中，请稍后再退出。");
                    RestoreFromTray();
                    Navigate(ShellRoute.Account);
                    return;
                }
                // The window stays open until the disconnect is confirmed; if it throws, the user
                // is told and the window remains.
                await vpn.DisconnectAsync();
                closingAllowed = true;
                Close();
            }
            catch (Exception)
            {
                explicitQuit = false;
                SetLocalAccountNotice("VPN 断开尚未确认，请稍后再关闭。");
                Navigate(ShellRoute.Account);
            }
        };
        Activated += async (_, args) =>
        {
            // Usage is recorded first so the elapsed time is credited to the previous foreground
            // or background state before the flag and tick change.
            _ = RecordUsageAsync();
            usageForeground = args.WindowActivationState != WindowActivationState.Deactivated;
            usageTick = System.Diagnostics.Stopwatch.GetTimestamp();
            // ??= keeps the earliest deactivation time across repeated deactivations.
            if (args.WindowActivationState == WindowActivationState.Deactivated) { CancelBrowserRecording(); CancelBrowserSearch(); backgroundSince ??= DateTimeOffset.UtcNow; return; }
            // A foreground promotion check needs at least 30 seconds in the background; after
            // deactivating at 10:00:00 and reactivating at 10:00:45, 45 seconds qualifies.
            var showForeground = backgroundSince is { } since && DateTimeOffset.UtcNow - since >= TimeSpan.FromSeconds(30);
            backgroundSince = null;
            await RefreshAccount();
            if (showForeground) await RefreshPromotions("foreground");
        };
        Closed += (_, _) =>
        {
            appearanceSystem.ColorValuesChanged -= SystemAppearanceChanged;
            CancelBrowserRecording();
            CancelBrowserSearch();
            modalLifetime.Cancel();
            CloseDesktopHotkeys();
            notificationArea?.Dispose();
            usageTimer.Stop(); accountTimer.Stop(); vpnTimer.Stop(); browser?.Close(); accountClient?.Dispose(); CloseBackgroundDownloadsAsync();
        };
    }
    void UpdateTitleLayout()
    {
        // RightInset is in physical pixels, so it is divided by the rasterization scale; an inset
        // of 138 at 1.5 gives a right margin of 92 + 12 = 104.
        var scale = Root.XamlRoot?.RasterizationScale ?? 1;
        TitleGrid.Margin = new(28, 0, AppWindow.TitleBar.RightInset / scale + 12, 0);
        // The search box is dropped on the browser page, which has its own toolbar, and when
        // content is narrower than 760 logical pixels.
        var compactTitle = state.Route == ShellRoute.Browser || Root.ActualWidth - SidebarColumn.Width.Value < 760;
        SearchButton.Visibility = compactTitle ? Visibility.Collapsed : Visibility.Visible;
        SearchColumn.Width = new(compactTitle ? 0 : 260);
    }

    /// <summary>
    /// Throws InvalidCastException if the resource exists but is not a SolidColorBrush.
    /// </summary>
    static SolidColorBrush Brush(string key) => (SolidColorBrush)Application.Current.Resources[key];
    /// <summary>
    /// Font sizes below 13 are raised to 13, so callers cannot make text smaller than that.
    /// </summary>
    static TextBlock Text(string value, double size = 14, string color = "PriralorInk") => new() { Text = value, FontSize = Math.Max(13, size), Foreground = Brush(color), TextWrapping = TextWrapping.Wrap };
    static Border Card(UIElement content, double padding = 24) => new() { Background = Brush("PriralorSurface"), CornerRadius = new(20), Padding = new(padding), Child = content };
    /// <summary>
    /// Sidebar buttons carry their route name in Tag; a tag that does not parse as a ShellRoute is
    /// ignored.
    /// </summary>
    void OnNavigate(object sender, RoutedEventArgs e) { if (sender is Button { Tag: string tag } && Enum.TryParse<ShellRoute>(tag, out var route)) Navigate(route); }
    bool CanOpenSidebarAccountActions => !accountBusy && !updateBusy && !sidebarAccountDialogOpen;
    void UpdateSidebarAccountActions()
    {
        RedeemNav.IsEnabled = OrdersNav.IsEnabled = CanOpenSidebarAccountActions;
        UpdateSidebarAccountLines();
    }
    async void OnSidebarRedeem(object sender, RoutedEventArgs e) => await OpenSidebarAccountDialog("兑换卡密", ShowRedeemDialog);
    async void OnSidebarOrders(object sender, RoutedEventArgs e) => await OpenSidebarAccountDialog("查看订单记录", ShowOrdersDialog);
    async Task OpenSidebarAccountDialog(string operation, Func<Task> show)
    {
        // Only one account dialog may be open at a time, so a request during any other dialog,
        // checkout or startup is dropped silently.
        if (!CanOpenSidebarAccountActions || operationsDialog is not null || trialDialogOpen || promotionDialogOpen || checkoutDialogOpen || checkoutStarting) return;
        if (account?.Current is null || account.HasPendingDeletion)
        {
            if (account?.HasPendingDeletion == true) SetLocalAccountNotice("账号删除结果仍在确认中，请先在个人中心继续确认。");
            else if (account is null) SetLocalAccountNotice("账号尚未初始化，请稍后重试或重新打开应用。");
            else SetLocalAccountNotice("请先登录或恢复本机账号，再{operation}。", null, new Dictionary<string, string> { ["operation"] = operation });
            accountEntryRequested = false;
            Navigate(ShellRoute.Account);
            return;
        }
        // Setting this flag before showing the dialog disables both sidebar buttons until the
        // dialog finishes or fails.
        sidebarAccountDialogOpen = true;
        UpdateSidebarAccountActions();
        try { await show(); }
        catch (Exception error)
        {
            var display = AccountError(error);
            SetLocalAccountNotice(display);
            // Errors are both kept as the account notice and shown in a dialog so the user sees
            // why the action stopped.
            await ShowAccountInfo("操作未完成", display);
        }
        finally
        {
            sidebarAccountDialogOpen = false;
            UpdateSidebarAccountActions();
        }
    }
    void Navigate(ShellRoute route)
    {
        browser?.ExitVideoPictureInPicture(true);
        browser?.ExitVideoFullscreen();
        // Captured before state.Navigate changes the route, so the animation can tell a real page
        // change from a rebuild of the same page.
        var changed = state.Route != route;
        CancelSpeedtest();
        InvalidateOperationsPage();
        // Bumping the version and clearing the card references detaches any account-entry refresh
        // that is still running from the page being left.
        accountEntryVersion++;
        accountEntryCard = null;
        refreshAccountEntry = null;
        if (route != ShellRoute.Account) accountEntryRequested = false;
        state.Navigate(route);
        PageHost.Margin = route == ShellRoute.Browser ? new(6, 0, 6, 6) : new(28, 4, 28, 28);
        SetLocalText(PageTitle, state.Title);
        UpdateSidebarAccountActions();
        foreach (var item in nav)
        {
            // Nodes and Speedtest highlight the VPN button; the operations pages and Settings
            // highlight the Account button; any other route matches a button whose Tag equals its
            // name.
            var selected = string.Equals((string)item.Tag, route is ShellRoute.Nodes or ShellRoute.Speedtest ? nameof(ShellRoute.Vpn) : IsOperationsRoute(route) || route == ShellRoute.Settings ? nameof(ShellRoute.Account) : route.ToString(), StringComparison.Ordinal);
            item.Background = selected ? Brush("PriralorTint") : new SolidColorBrush(Colors.Transparent);
            item.Foreground = selected ? Brush("PriralorPrimary") : Brush("PriralorSecondary");
        }
        // The browser view is created once and reused, while every other page is rebuilt on each
        // navigation, including re-navigation to the same route.
        PageHost.Content = route switch
        {
            ShellRoute.Browser => browser ??= CreateBrowserView(),
            ShellRoute.Vpn => VpnPage(),
            ShellRoute.Favorites => FavoritesPage(),
            ShellRoute.Account => AccountPage(),
            ShellRoute.Membership => MembershipPage(),
            ShellRoute.Nodes => NodesPage(),
            ShellRoute.Devices => DevicesPage(),
            ShellRoute.Messages => MessagesPage(),
            ShellRoute.Support => SupportPage(),
            ShellRoute.Speedtest => SpeedtestPage(),
            ShellRoute.Settings => SettingsPage(),
            ShellRoute.Terms => EmptyPage("用户协议", "服务条款"),
            _ => throw new InvalidOperationException(),
        };
        // browser is non-null here on the browser route because the switch above assigned it.
        BrowserToolbarHost.Content = route == ShellRoute.Browser ? browser.Toolbar : null;
        BrowserToolbarHost.Visibility = route == ShellRoute.Browser ? Visibility.Visible : Visibility.Collapsed;
        UpdateTitleLayout();
        AnimatePageNavigation(changed);
        if (route == ShellRoute.Browser) _ = RefreshPromotions("launch");
    }

    void OnCollapse(object sender, RoutedEventArgs e)
    {
        state.ToggleSidebar();
        // Collapsed width 76 leaves room for icons only, and expanded width 232 also shows the
        // labels hidden below.
        SidebarColumn.Width = new(state.SidebarCollapsed ? 76 : 232);
        var visibility = state.SidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
    foreach (var element in new FrameworkElement[] { BrandText, BrowserLabel, FavoritesLabel, VpnLabel, AccountLabel, MembershipNavLabel, RedeemNavLabel, OrdersNavLabel, PlatinumPromo, UserText }) element.Visibility = visibility;
        AutomationProperties.SetName(CollapseButton, state.SidebarCollapsed ? "展开侧栏" : "收起侧栏");
        ToolTipService.SetToolTip(CollapseButton, state.SidebarCollapsed ? "展开侧栏" : "收起侧栏");
        ((RotateTransform)CollapseIcon.RenderTransform).Angle = state.SidebarCollapsed ? 180 : 0;
        // Tooltips carry each button's accessible name only while collapsed, because the visible
        // labels are hidden then.
        foreach (var item in nav.Concat([RedeemNav, OrdersNav])) ToolTipService.SetToolTip(item, state.SidebarCollapsed ? AutomationProperties.GetName(item) : null);
        RefreshCollapseText();
        UpdateTitleLayout();
    }

    UIElement EmptyPage(string heading, string detail)
    {
        var panel = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Text(heading, 24)); panel.Children.Add(Text(detail, 14, "PriralorMuted")); return Card(panel);
    }

    /// <summary>
    /// The account sub-pages that are built on an OperationsScope and need a signed-in account.
    /// Speedtest also uses a scope but belongs under the VPN item and handles its own staleness.
    /// </summary>
    static bool IsOperationsRoute(ShellRoute route) => route is ShellRoute.Devices or ShellRoute.Messages or ShellRoute.Support;

    /// <summary>
    /// Captures who the current page was built for: the signed-in uid ("" when signed out), the
    /// session generation and the page view.
    /// </summary>
    OperationsScope CurrentOperationsScope() => new(account?.Current?.Uid ?? "", account?.SessionGeneration ?? 0, operationsViewGeneration);

    /// <summary>
    /// True while the page and account a scope was captured for are still the ones shown. A
    /// signed-out scope is never current.
    /// </summary>
    bool OperationsCurrent(OperationsScope scope) =>
        scope.Uid.Length > 0 && operationsViewGeneration == scope.View && account?.Current?.Uid == scope.Uid && account.SessionGeneration == scope.Session;

    /// <summary>
    /// Called when a page's work ends: an operations page that is still on screen but whose account
    /// or session has changed goes back to the account page.
    /// </summary>
    void CheckOperationsPageEnd(OperationsScope scope)
    {
        // The view check limits this to the same page that started the work; after a navigation,
        // the new page is left alone.
        if (IsOperationsRoute(state.Route) && operationsViewGeneration == scope.View && !OperationsCurrent(scope)) Navigate(ShellRoute.Account);
    }

    /// <summary>
    /// Makes every scope and operations dialog of the page being left stale, and closes the
    /// dialog that registered for it.
    /// </summary>
    void InvalidateOperationsPage()
    {
        // Incremented first so every scope captured on the old page fails OperationsCurrent even
        // if no dialog is registered.
        operationsViewGeneration++;
        if (operationsInvalidation is not { } pending) return;
        // Cleared before Invalidate runs, so each registration is invalidated at most once.
        operationsInvalidation = null;
        pending.Invalidate();
    }
}
