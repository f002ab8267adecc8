using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Gartevan.Presentation.Shell;

namespace Gartevan;

/// <summary>
/// What MainWindow.xaml would have generated: the named shell elements, built in code.
/// </summary>
public sealed partial class MainWindow : IComponentConnector
{
    /// <summary>
    /// All named elements are assigned in InitializeComponent; null! only covers the time before it
    /// runs.
    /// </summary>
    Grid Root = null!;
    ColumnDefinition SidebarColumn = null!;
    Grid Sidebar = null!;
    TextBlock BrandText = null!, PreviewLabel = null!;
    Button BrowserNav = null!, FavoritesNav = null!, VpnNav = null!, AccountNav = null!, MembershipNav = null!, RedeemNav = null!, OrdersNav = null!;
    TextBlock BrowserLabel = null!, FavoritesLabel = null!, VpnLabel = null!, AccountLabel = null!, MembershipNavLabel = null!, RedeemNavLabel = null!, OrdersNavLabel = null!;
    Border PlatinumPromo = null!;
    TextBlock PlatinumPromoTitle = null!, PlatinumPromoDescription = null!;
    Button UpgradeButton = null!;
    StackPanel UserText = null!;
    TextBlock SignedOutLabel = null!, SharedAccountLabel = null!, MembershipCta = null!;
    Button CollapseButton = null!;
    FontIcon CollapseIcon = null!;
    Grid ContentGrid = null!, TitleGrid = null!, TitleDrag = null!;
    TextBlock PageTitle = null!;
    ContentControl BrowserToolbarHost = null!;
    ColumnDefinition SearchColumn = null!;
    Button SearchButton = null!;
    TextBlock SearchPlaceholder = null!;
    ContentControl PageHost = null!;
    Grid AccountDialogHost = null!;
    InfoBar LaunchBanner = null!;
    // Named by the hotkey and support code, which build their own layouts around them.
    StackPanel ControlToolbarPanel = null!;
    TextBlock PageHeading = null!, PageEyebrow = null!, SupportEyebrow = null!, PageSubtitle = null!, SocialsTitle = null!;
    Button OpenSupportButton = null!;

    void InitializeComponent()
    {
        SidebarColumn = new() { Width = new(232) };
        Root = new Grid { Background = Brush("PriralorBackground") };
        Root.ColumnDefinitions.Add(SidebarColumn);
        Root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // Sidebar: brand, the page buttons, then the promotion, the account text and collapse.
        BrandText = new() { Text = "PRIRALOR", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("PriralorInk") };
        PreviewLabel = new() { Text = "预览版", FontSize = 12, Foreground = Brush("PriralorMuted"), Visibility = Visibility.Collapsed };
        var brand = new StackPanel { Spacing = 2, Margin = new(12, 0, 12, 16) };
        brand.Children.Add(BrandText);
        brand.Children.Add(PreviewLabel);
        Button NavButton(string? tag, string glyph, string label, RoutedEventHandler click, out TextBlock text)
        {
            text = new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18 });
            content.Children.Add(text);
            var button = new Button
            {
                Tag = tag, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new(14, 10, 14, 10), CornerRadius = new(12), BorderThickness = new(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Foreground = Brush("PriralorSecondary"),
            };
            button.Click += click;
            return button;
        }
        BrowserNav = NavButton(nameof(ShellRoute.Browser), "\uE774", "PRIRALOR", OnNavigate, out BrowserLabel);
        FavoritesNav = NavButton(nameof(ShellRoute.Favorites), "\uE734", "收藏", OnNavigate, out FavoritesLabel);
        VpnNav = NavButton(nameof(ShellRoute.Vpn), "\uE72E", "VPN", OnNavigate, out VpnLabel);
        AccountNav = NavButton(nameof(ShellRoute.Account), "\uE77B", "我的", OnNavigate, out AccountLabel);
        MembershipNav = NavButton(nameof(ShellRoute.Membership), "\uE735", "会员权益", OnNavigate, out MembershipNavLabel);
        RedeemNav = NavButton(null, "\uE8C7", "兑换卡密", OnSidebarRedeem, out RedeemNavLabel);
        OrdersNav = NavButton(null, "\uE8A5", "订单记录", OnSidebarOrders, out OrdersNavLabel);
        var pages = new StackPanel { Spacing = 4 };
        foreach (var button in new[] { BrowserNav, FavoritesNav, VpnNav, AccountNav, MembershipNav, RedeemNav, OrdersNav }) pages.Children.Add(button);

        PlatinumPromoTitle = new() { Text = "升级铂金会员", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("PriralorGold"), TextWrapping = TextWrapping.Wrap };
        PlatinumPromoDescription = new() { Text = "可固定线路，使用回国专线", FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), TextWrapping = TextWrapping.Wrap };
        UpgradeButton = new() { Content = "查看铂金权益", HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new(10), Background = Brush("PriralorGold"), Foreground = Brush("PriralorInk"), BorderThickness = new(0) };
        UpgradeButton.Click += OnUpgrade;
        var promo = new StackPanel { Spacing = 8 };
        promo.Children.Add(PlatinumPromoTitle);
        promo.Children.Add(PlatinumPromoDescription);
        promo.Children.Add(UpgradeButton);
        PlatinumPromo = new() { Child = promo, Background = Brush("PriralorPromoInk"), CornerRadius = new(16), Padding = new(14) };

        SignedOutLabel = new() { Text = "未登录", FontSize = 14, Foreground = Brush("PriralorInk") };
        SharedAccountLabel = new() { Text = "账号权益四端通用", FontSize = 12, Foreground = Brush("PriralorSecondary"), TextWrapping = TextWrapping.Wrap };
        MembershipCta = new() { Text = "登录后查看试用状态与会员权益", FontSize = 12, Foreground = Brush("PriralorPrimary"), TextWrapping = TextWrapping.Wrap };
        UserText = new() { Spacing = 2, Margin = new(4, 0, 4, 0) };
        UserText.Children.Add(SignedOutLabel);
        UserText.Children.Add(SharedAccountLabel);
        UserText.Children.Add(MembershipCta);

        // OnCollapse turns this transform to 180 degrees when the sidebar is collapsed.
        CollapseIcon = new() { Glyph = "\uE76B", FontSize = 14, RenderTransform = new RotateTransform(), RenderTransformOrigin = new(.5, .5) };
        CollapseButton = new() { Content = CollapseIcon, HorizontalAlignment = HorizontalAlignment.Left, Padding = new(14, 10, 14, 10), CornerRadius = new(12), BorderThickness = new(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Foreground = Brush("PriralorSecondary") };
        CollapseButton.Click += OnCollapse;
        var foot = new StackPanel { Spacing = 12 };
        foot.Children.Add(PlatinumPromo);
        foot.Children.Add(UserText);
        foot.Children.Add(CollapseButton);

        Sidebar = new Grid { Background = Brush("PriralorSurface"), Padding = new(10, 40, 10, 12) };
        Sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Sidebar.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        Sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var pageScroll = new ScrollViewer { Content = pages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(pageScroll, 1);
        Grid.SetRow(foot, 2);
        Sidebar.Children.Add(brand);
        Sidebar.Children.Add(pageScroll);
        Sidebar.Children.Add(foot);
        Root.Children.Add(Sidebar);

        // Content: the title row (drag area with the page title, the browser toolbar, search) over
        // the page. The drag area is kept off the toolbar and the search button so they stay
        // clickable.
        PageTitle = new() { FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("PriralorInk"), VerticalAlignment = VerticalAlignment.Center };
        TitleDrag = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), MinWidth = 160, Padding = new(0, 0, 16, 0) };
        TitleDrag.Children.Add(PageTitle);
        BrowserToolbarHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        SearchPlaceholder = new() { Text = "搜索或输入网址", FontSize = 13, Foreground = Brush("PriralorMuted") };
        var searchContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        searchContent.Children.Add(new FontIcon { Glyph = "\uE721", FontSize = 14, Foreground = Brush("PriralorMuted") });
        searchContent.Children.Add(SearchPlaceholder);
        SearchButton = new() { Content = searchContent, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Height = 36, CornerRadius = new(18), Background = Brush("PriralorSurface"), BorderBrush = Brush("PriralorLine") };
        SearchButton.Click += OnSearch;
        SearchColumn = new() { Width = new(260) };
        TitleGrid = new() { Height = 56 };
        TitleGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        TitleGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        TitleGrid.ColumnDefinitions.Add(SearchColumn);
        Grid.SetColumn(BrowserToolbarHost, 1);
        Grid.SetColumn(SearchButton, 2);
        TitleGrid.Children.Add(TitleDrag);
        TitleGrid.Children.Add(BrowserToolbarHost);
        TitleGrid.Children.Add(SearchButton);
        PageHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetRow(PageHost, 1);
        ContentGrid = new();
        ContentGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        ContentGrid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        ContentGrid.Children.Add(TitleGrid);
        ContentGrid.Children.Add(PageHost);
        Grid.SetColumn(ContentGrid, 1);
        Root.Children.Add(ContentGrid);

        // Over everything: in-place account dialogs, and the launch banner.
        AccountDialogHost = new() { IsHitTestVisible = false };
        Grid.SetColumnSpan(AccountDialogHost, 2);
        Root.Children.Add(AccountDialogHost);
        LaunchBanner = new() { IsOpen = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(24), MaxWidth = 560 };
        Grid.SetColumnSpan(LaunchBanner, 2);
        Root.Children.Add(LaunchBanner);

        ControlToolbarPanel = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        PageHeading = new(); PageEyebrow = new(); SupportEyebrow = new(); PageSubtitle = new(); SocialsTitle = new();
        OpenSupportButton = new();
        Content = Root;
    }

    /// <summary>The title search does what Ctrl+K does.</summary>
    void OnSearch(object sender, RoutedEventArgs e)
    {
        // Navigate first, so the browser page is current before its address bar takes focus;
        // browser may still be null.
        Navigate(ShellRoute.Browser);
        browser?.FocusAddress();
    }

    /// <summary>Like the other "查看铂金" buttons: platinum plans on the membership page.</summary>
    void OnUpgrade(object sender, RoutedEventArgs e)
    {
        membershipTier = "platinum";
        Navigate(ShellRoute.Membership);
    }

    /// <summary>The sidebar's 未登录 and sign-in lines show only while no account is signed in.</summary>
    void UpdateSidebarAccountLines() =>
        SignedOutLabel.Visibility = MembershipCta.Visibility = account?.Current is null ? Visibility.Visible : Visibility.Collapsed;

    // The tree is built in code, so there are no markup connections to make.
    void IComponentConnector.Connect(int connectionId, object target) { }
    /// <summary>
    /// No binding connectors exist, so every call returns null.
    /// </summary>
    IComponentConnector IComponentConnector.GetBindingConnector(int connectionId, object target) => null!;
}

/// <summary>
/// Small helpers for the code-built shell.
/// </summary>
static class ShellElementExtensions
{
    /// <summary>Runs a setup action on a new element and returns it, for use inside initializers.</summary>
    internal static T Tap<T>(this T element, Action<T> setup)
    {
        setup(element);
        return element;
    }

    internal static void Show(this InfoBar banner, string message, InfoBarSeverity severity)
    {
        banner.Message = message;
        banner.Severity = severity;
        // Opened last, so the banner appears with its message and severity already set.
        banner.IsOpen = true;
    }
}
