using System.Text.Json;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace Gartevan;

public sealed partial class MainWindow
{
    /// <summary>The node page's scope: the window the node choice handlers act on.</summary>
    private sealed class NodePageScope
    {
        public MainWindow owner;
    }

    /// <summary>The node page's search box, filter chips and rows, as NodesPage builds them.</summary>
    TextBox search = null!;
    StackPanel filters = null!, rows = null!;
    // The forms NodesPage calls, on the page's own filter chips and rows.
    void AddFilter(string key, string name, string current, bool area, bool localName = false) => AddNodeFilter(filters, key, name, current, area, localName);
    void RenderRows() => ApplyNodeSearch(search, rows);

    /// <summary>
    /// The VPN home page: the power button with its state, clock and caption, the line chooser,
    /// the trial clock and the tiles. The controls are kept in fields so UpdateVpnPresentation, the
    /// timers, the tray and the hotkeys reach the live page; the handlers live on NetworkPanel.
    /// </summary>
    private UIElement VpnPage()
    {
        var viewport = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var grid = new Grid { RowSpacing = 20, MinHeight = 620 };
        var panel = new NetworkPanel { owner = this, grid = grid, viewport = viewport };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var center = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        vpnStateLabel = Text("", 22, "PriralorInk");
        vpnStateLabel.HorizontalAlignment = HorizontalAlignment.Center;
        vpnClock = Text("00:00:00", 16, "PriralorSecondary");
        vpnClock.HorizontalAlignment = HorizontalAlignment.Center;
        vpnPowerIcon = new Image { Source = new SvgImageSource(new Uri("ms-appx:///Resources/Icons/NodeBolt20.svg")), Width = 40, Height = 40 };
        vpnProgress = new ProgressRing { Width = 40, Height = 40, IsActive = false, Visibility = Visibility.Collapsed };
        vpnPowerLabel = Text("", 16, "PriralorInk");
        vpnPowerLabel.HorizontalAlignment = HorizontalAlignment.Center;
        var powerContent = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        powerContent.Children.Add(new Grid { Children = { vpnPowerIcon, vpnProgress } });
        powerContent.Children.Add(vpnPowerLabel);
        vpnPower = new Button
        {
            Name = "VpnPower", Width = 168, Height = 168, CornerRadius = new CornerRadius(84),
            Background = Brush("PriralorTint"), BorderBrush = Brush("PriralorPrimary"), BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center, Content = powerContent
        };
        vpnPower.Click += panel.OnPower;
        vpnCaption = Text("", 14, "PriralorSecondary");
        vpnCaption.HorizontalAlignment = HorizontalAlignment.Center;
        vpnCaption.TextAlignment = TextAlignment.Center;
        vpnLine = new Button { Name = "VpnLine", HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 8, 18, 8) };
        vpnLine.Click += panel.OnChooseLine;
        trialClock = Text("", 13, "PriralorSecondary");
        trialClock.HorizontalAlignment = HorizontalAlignment.Center;
        center.Children.Add(vpnStateLabel);
        center.Children.Add(vpnClock);
        center.Children.Add(vpnPower);
        center.Children.Add(vpnCaption);
        center.Children.Add(vpnLine);
        center.Children.Add(trialClock);

        var status = new StackPanel { Spacing = 6 };
        vpnNetworkLabel = Text("", 14, "PriralorInk");
        vpnProtocolLabel = Text("", 14, "PriralorSecondary");
        status.Children.Add(vpnNetworkLabel);
        status.Children.Add(vpnProtocolLabel);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.refreshNetwork = LocalDesignAction("刷新状态");
        panel.refreshNetwork.Click += panel.OnRefresh;
        actions.Children.Add(panel.refreshNetwork);
        var session = LocalDesignAction("个人中心");
        session.Click += panel.OnOpenAccount;
        actions.Children.Add(session);
        var speedtest = LocalDesignAction("网络测速");
        speedtest.Click += (_, _) => Navigate(ShellRoute.Speedtest);
        actions.Children.Add(speedtest);
        var tilePanel = new VpnTilePanel { owner = this, columns = 4 };
        if (account?.Current is { Subscription.IsPlatinum: false })
        {
            var purchase = LocalDesignAction("查看铂金权益", true, true);
            purchase.Click += tilePanel.OnPurchase;
            actions.Children.Add(purchase);
        }
        status.Children.Add(actions);
        var top = new StackPanel { Spacing = 24 };
        top.Children.Add(center);
        top.Children.Add(status);
        grid.Children.Add(Card(top, 28));

        // Four tiles: protection notes, a private tab, the power toggle and the membership page.
        tilePanel.tiles = new Grid { ColumnSpacing = 12 };
        var labels = new[] { "IP 与流量保护", "新无痕标签", "VPN", "会员权益" };
        for (var index = 0; index < labels.Length; index++)
        {
            tilePanel.tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tile = new Button
            {
                Content = LocalText(labels[index], 14, "PriralorInk"), Padding = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brush("PriralorSurface"), CornerRadius = new CornerRadius(16)
            };
            AutomationProperties.SetName(tile, labels[index]);
            tile.Click += new NetworkTile { index = index, panel = panel }.OnClick;
            Grid.SetColumn(tile, index % tilePanel.columns);
            tilePanel.tiles.Children.Add(tile);
        }
        Grid.SetRow(tilePanel.tiles, 1);
        grid.Children.Add(tilePanel.tiles);

        viewport.Content = grid;
        viewport.SizeChanged += panel.OnViewportSizeChanged;
        // The first paint fills every label; later changes arrive through vpn.Changed and the timer.
        UpdateVpnPresentation();
        PresentTrialClock();
        return viewport;
    }

    /// <summary>An area is out of reach when the catalogue locks it or the member lacks the China routes.</summary>
    bool NodeAreaLocked(JsonElement area) =>
        Flag(area, "locked") || account?.Current?.Subscription.CanUseInboundChina != true;

    /// <summary>Drops the loaded catalogue, areas and error; in-flight loads see the new revision as stale.</summary>
    void ResetNodeCatalogState()
    {
        nodeCatalog = null;
        nodeAreas = null;
        nodeLoadError = null;
        nodeRequestRevision++;
        nodeLoading = false;
    }

    /// <summary>
    /// Loads what the current mode needs, once: a running load, a shown error or data already there
    /// for the mode ends here, so the page a finished load rebuilds does not start another.
    /// </summary>
    Task LoadNodeCatalogAsync()
    {
        if (nodeLoading || nodeLoadError is not null || (nodeAreasMode ? nodeAreas is not null : nodeCatalog is not null))
            return Task.CompletedTask;
        return LoadNodesAsync();
    }

    /// <summary>A page title with a back button to the VPN page; onBack runs before leaving.</summary>
    UIElement OperationsHeading(string title, Action onBack)
    {
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var back = LocalDesignAction("返回");
        back.Click += (_, _) => { onBack(); Navigate(ShellRoute.Vpn); };
        heading.Children.Add(back);
        var text = LocalText(title, 22, "PriralorInk");
        text.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(text);
        return heading;
    }

    void CloseDialog(ContentDialog dialog) => DispatcherQueue.TryEnqueue(dialog.Hide);

    static void SetDialogBusy((Button Primary, Button Close) buttons, bool busy)
    {
        buttons.Primary.IsEnabled = !busy;
        buttons.Close.IsEnabled = !busy;
    }

    /// <summary>The fixed ad-block rule list that ships beside the program, shown as it is.</summary>
    static UIElement AdBlockLicensePanel()
    {
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        try
        {
            var rules = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Rules", "adblock-hosts.txt"));
            var text = Text(rules, 13, "PriralorSecondary");
            text.IsTextSelectionEnabled = true;
            panel.Children.Add(text);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            panel.Children.Add(LocalText("广告屏蔽暂时不可用", 14, "PriralorSecondary"));
        }
        return new ScrollViewer { Content = panel, MaxHeight = 420 };
    }

    /// <summary>
    /// Clears the ordinary (non-private) browsing profile between since and until; a null since
    /// clears all time. A hidden WebView2 is hosted in root for the call and removed afterwards.
    /// </summary>
    async Task ClearOrdinaryProfileAsync(CoreWebView2BrowsingDataKinds kinds, DateTime? since, DateTime until, FrameworkElement root)
    {
        var host = (Panel)root;
        var view = new WebView2 { Width = 1, Height = 1, Opacity = 0, IsHitTestVisible = false };
        host.Children.Add(view);
        try
        {
            // The browser's own environment, so its profile is the one cleared.
            await view.EnsureCoreWebView2Async(await BrowserTab.SharedEnvironment);
            var profile = view.CoreWebView2.Profile;
            if (since is { } start) await profile.ClearBrowsingDataAsync(kinds, start, until);
            else await profile.ClearBrowsingDataAsync(kinds);
        }
        finally
        {
            host.Children.Remove(view);
            view.Close();
        }
    }
}
