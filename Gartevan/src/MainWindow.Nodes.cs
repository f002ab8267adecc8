/*
 * Builds the node-selection page as a scrolling grid with two parts: a card listing routes, and an
 * inspector column that shows the chosen route, a save button and membership cards. Page state
 * lives in window fields (nodeAreas, nodeCatalog, nodeCountry, the filter and search values,
 * nodeSelection, nodeSaving, nodeLoading, nodeLoadError) and is only read here, except that the
 * fields search, filters and rows are replaced with new controls on every build. When nodeAreas is
 * set, the list is a grid of province buttons; otherwise, when nodeCatalog is set, it is an
 * automatic entry followed by country rows and, for an opened country, single nodes. Each button
 * hands its choice to a small handler object that shares one NodePageScope. Loading is started by
 * the returned ScrollViewer's Loaded event, and the retry button clears state and navigates to the
 * same route to rebuild the page.
 */
using Gartevan.Domain.Entities;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Gartevan
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// When preview is given it replaces the account's current profile. A null profile means
        /// the logged-out layout, with a login button and no choice rows.
        /// </summary>
        private UIElement NodesPage(UserProfile? preview = null)
        {
            var profile = preview ?? account?.Current;
            // One scope object is shared by every ProvinceChoice, CountryChoice and NodeChoice
            // built below, so all handlers reach this window through the same owner.
            var scope = new NodePageScope { owner = this };
            var layout = new Grid { Name = "NodesLayout", ColumnSpacing = 20, RowSpacing = 16 };
            // Below 950 px of content width the layout collapses to one column, and the inspector
            // moves to a second row (the Grid.SetColumn and SetRow of inspector below).
            var narrow = Root.ActualWidth - SidebarColumn.Width.Value < 950;
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The fixed 320 px inspector column exists only in wide mode; in narrow mode a second
            // auto row is added instead.
            if (!narrow) layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (narrow) layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var list = new StackPanel { Spacing = 12 };
            var search = new Grid { ColumnSpacing = 12 };
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The local grid is also named search, so the TextBox field needs the this prefix. Its
            // Text is restored from nodeSearch so a typed query survives a rebuild.
            this.search = new TextBox { Name = "NodeSearch", PlaceholderText = "搜索国家、城市或省份", Text = nodeSearch, CornerRadius = new CornerRadius(12), MinHeight = 38 };
            SetLocalPlaceholder(this.search, "搜索国家、城市或省份");
            search.Children.Add(this.search);
            // The label depends on whether a country is open, but both labels run
            // LeaveNodeCountry.
            var all = new Button { Content = nodeCountry is null ? "返回主页" : "全部节点", CornerRadius = new CornerRadius(12), MinHeight = 38 };
            SetLocalContent(all, nodeCountry is null ? "返回主页" : "全部节点");
            all.Click += (_, _) => LeaveNodeCountry();
            Grid.SetColumn(all, 1);
            search.Children.Add(all);
            list.Children.Add(search);
            // The filters panel is assigned before the AddFilter calls below, and it is hosted in
            // a horizontal-only ScrollViewer.
            filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // With an area catalog, the filters are an all entry plus one per item of its areas
            // array, matched against nodeAreaFilter; otherwise two fixed filters are matched
            // against nodeFilter.
            if (nodeAreas is { } areaCatalog)
            {
                AddFilter("all", "全部省份", nodeAreaFilter, true, true);
                foreach (var area in areaCatalog.GetProperty("areas").EnumerateArray())
                    AddFilter(Field(area, "area_code"), Field(area, "name"), nodeAreaFilter, true, false);
            }
            else
            {
                AddFilter("all", "全部", nodeFilter, false, true);
                AddFilter("inbound_cn", "回国线路", nodeFilter, false, true);
            }
            list.Children.Add(new ScrollViewer { Content = filters, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
            // Status priority: the logged-out text first, then any load error, then loading, then
            // the connected note, then the membership hint.
            var status = profile is not null
                ? nodeLoadError ?? (nodeLoading ? "正在加载线路…" : vpn.Connected ? "选择的线路将在下次连接生效。" : "普通会员自动匹配；铂金可固定国家、省份或服务器。")
                : "登录后查看可用线路。";
            list.Children.Add(LocalText(status, 12, "BydSecondary"));
            // At most one action follows the status: login when there is no profile, or retry when
            // loading failed.
            if (profile is null)
            {
                var login = LocalDesignAction("登录账号", true);
                login.Click += (_, _) => OpenAccount();
                list.Children.Add(login);
            }
            else if (nodeLoadError is not null)
            {
                var retry = LocalDesignAction("重新加载", true);
                retry.Click += (_, _) =>
                {
                    // The catalog state is cleared before navigating, so the rebuilt page starts
                    // empty and its Loaded handler calls LoadNodeCatalogAsync again.
                    ResetNodeCatalogState();
                    Navigate(state.Route);
                };
                list.Children.Add(retry);
            }

            rows = new StackPanel { Name = "NodeRows", Spacing = 4 };
            list.Children.Add(rows);
            if (nodeAreas is { } areaData)
            {
                // A missing province_count shows as 0. Invariant culture keeps the digits free of
                // locale grouping.
                var parts = new Dictionary<string, string> { ["count"] = (Number(areaData, "province_count") ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) };
                var localParts = new Dictionary<string, string>();
                // A known country name goes into parts; the fallback name is passed in the
                // separate localParts dictionary instead.
                if (nodeCountryName is { } countryName) parts["country"] = countryName;
                else localParts["country"] = "中国大陆";
                // Index 2 puts the heading after the search grid and the filter scroller, ahead of
                // the status text.
                list.Children.Insert(2, LocalTemplateParts("{country} 回国专线 · {count} 个省级地区", parts, localParts, 16, "BydInk"));
                var provinces = new Grid { Name = "ProvinceGrid", ColumnSpacing = 10, RowSpacing = 10 };
                // Width left after the sidebar, less 100 (narrow) or 440 (wide), is divided by 150
                // and clamped to 1..3. Example: root 1400, sidebar 240 gives 1160, which is wide;
                // (1160 − 440) / 150 = 4.8 → 4 → 3 columns. Root 600 gives (360 − 100) / 150 = 1.7
                // → 1.
                var columnCount = Math.Max(1, Math.Min(3, (int)((Root.ActualWidth - SidebarColumn.Width.Value - (narrow ? 100 : 440)) / 150)));
                for (var column = 0; column < columnCount; column++)
                    provinces.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var rendered = 0;
                // Areas that are locked or outside the area filter are skipped whole, and their
                // provinces are numbered consecutively in rendered.
                foreach (var area in areaData.GetProperty("areas").EnumerateArray().Where(item => !NodeAreaLocked(item) && InNodeAreaFilter(item)))
                    foreach (var province in area.GetProperty("provinces").EnumerateArray())
                    {
                        var name = Field(province, "name");
                        var count = Number(province, "node_count") ?? 0;
                        var code = Field(province, "province_code");
                        var content = new StackPanel { Spacing = 8 };
                        content.Children.Add(Text(name, 14, "BydInk"));
                        content.Children.Add(Number(province, "min_latency_ms") is { } latency
                            ? LocalTemplate("{latency} ms · {count} 节点", new Dictionary<string, string> { ["latency"] = latency.ToString(System.Globalization.CultureInfo.InvariantCulture), ["count"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture) }, 12, "BydSecondary")
                            : LocalTemplate("{count} 节点", "count", count.ToString(System.Globalization.CultureInfo.InvariantCulture), 12, "BydSecondary"));
                        content.Children.Add(LocalText(LoadName(Field(province, "load_level")), 10, "BydSecondary"));
                        // A province is clickable only when it has nodes and no save is running.
                        // Its border is highlighted when the pending selection has the same
                        // province code.
                        var button = new Button
                        {
                            Tag = $"{name} {code}",
                            Content = content,
                            IsEnabled = count > 0 && !nodeSaving,
                            Background = Brush("BydBackground"),
                            BorderBrush = Brush(nodeSelection?.ProvinceCode == code ? "BydPrimary" : "BydBackground"),
                            CornerRadius = new CornerRadius(14),
                            Padding = new Thickness(14),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch
                        };
                        button.Click += new ProvinceChoice { name = name, code = code, scope = scope }.OnClick;
                        // Buttons fill rows left to right, and a row is added at each multiple of
                        // columnCount. With 3 columns, rendered = 4 lands in row 1, column 1.
                        if (rendered % columnCount == 0) provinces.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        Grid.SetRow(button, rendered / columnCount);
                        Grid.SetColumn(button, rendered % columnCount);
                        provinces.Children.Add(button);
                        rendered++;
                    }
                rows.Children.Add(provinces);
                // The empty grid stays in rows; the message is added after it.
                if (rendered == 0) rows.Children.Add(LocalText("没有符合条件的可用省份", 14, "BydSecondary"));
            }
            else if (nodeCatalog is { } catalog)
            {
                var autoContent = new StackPanel { Spacing = 4 };
                autoContent.Children.Add(LocalText("自动极速", 16, "BydInk"));
                autoContent.Children.Add(LocalText("连接时由后台自动分配可用线路", 12, "BydSecondary"));
                var auto = new Grid { ColumnSpacing = 12 };
                auto.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                auto.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                auto.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                auto.Children.Add(new Border { Background = Brush("BydPrimary"), Width = 40, Height = 40, CornerRadius = new CornerRadius(12), Child = NodeIcon("NodeBolt20", 20) });
                Grid.SetColumn(autoContent, 1);
                auto.Children.Add(autoContent);
                // With a pending selection, auto is marked when that selection is null; otherwise
                // it is marked when the profile has no Pinned value, which includes having no
                // profile.
                var automatic = nodeHasSelection ? nodeSelection is null : profile?.Pinned is null;
                if (automatic)
                {
                    var check = new Border { Width = 22, Height = 22, Background = Brush("BydPrimary"), CornerRadius = new CornerRadius(11), Child = NodeIcon("NodeCheck12", 12) };
                    Grid.SetColumn(check, 2);
                    auto.Children.Add(check);
                }
                // The automatic entry is disabled while a save is running, like the province
                // buttons.
                var autoButton = new Button { Name = "NodeAuto", Content = auto, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Brush("BydTint"), BorderBrush = Brush(automatic ? "BydPrimary" : "BydLine"), CornerRadius = new CornerRadius(16), Padding = new Thickness(14), IsEnabled = !nodeSaving };
                autoButton.Click += (_, _) => SelectAutoNode();
                rows.Children.Add(autoButton);

                foreach (var country in catalog.GetProperty("countries").EnumerateArray())
                {
                    var code = Field(country, "country_code");
                    var name = Field(country, "country_name", code);
                    var inbound = Field(country, "route_type") == "inbound_cn";
                    // With the inbound filter, other route types are skipped. With a country open,
                    // only that country's row remains.
                    if (nodeFilter == "inbound_cn" && !inbound) continue;
                    if (nodeCountry is not null && nodeCountry != code) continue;
                    var count = Number(country, "node_count") ?? 0;
                    // A row is locked by its own locked flag, or whenever the subscription cannot
                    // pin nodes, including when there is no profile. The last NodeRow argument is
                    // locked || count > 0, so locked rows stay enabled even with zero nodes.
                    var locked = Flag(country, "locked") || profile?.Subscription.CanPinNode != true;
                    NodeRow(rows, name, code, inbound ? $"回国专线 · {count} 节点" : $"{count} 节点", LocalTemplate(inbound ? "回国专线 · {count} 节点" : "{count} 节点", "count", count.ToString(System.Globalization.CultureInfo.InvariantCulture), 10, "BydSecondary"), Number(country, "min_latency_ms"), LocalText(LoadName(Field(country, "load_level")), 10, "BydSecondary"), locked ? "铂金" : "选择", new CountryChoice { country = country, locked = locked, name = name, code = code, scope = scope }.SelectAsync, locked || count > 0);
                }
                // Single nodes appear only for an opened country and a subscription that can pin.
                // city_name falls back to city, and load shows load_pct as a percentage when
                // present, else the load_level name. Each node row is enabled by its available
                // flag.
                if (nodeCountry is not null && profile?.Subscription.CanPinNode == true)
                    foreach (var node in catalog.GetProperty("nodes").EnumerateArray().Where(node => Field(node, "country_code") == nodeCountry))
                    {
                        var name = Field(node, "name");
                        NodeRow(rows, name, Field(node, "country_code"), Field(node, "city_name", Field(node, "city")), Text(Field(node, "city_name", Field(node, "city")), 10, "BydSecondary"), Number(node, "latency_ms"), Number(node, "load_pct") is { } load ? Text($"{load}%", 10, "BydSecondary") : LocalText(LoadName(Field(node, "load_level")), 10, "BydSecondary"), "固定", new NodeChoice { node = node, name = name, scope = scope }.SelectAsync, Flag(node, "available"));
                    }
                // A count of 1 means only the automatic entry was added, so no country or node
                // matched.
                if (rows.Children.Count == 1) rows.Children.Add(LocalText("没有符合条件的线路", 14, "BydSecondary"));
            }

            // Each edit stores the query in nodeSearch before RenderRows. The direct call after it
            // applies a restored query to the freshly built rows.
            this.search.TextChanged += (_, _) => { nodeSearch = this.search.Text; RenderRows(); };
            RenderRows();
            this.search.KeyDown += (_, e) => NodeSearchKeyDown(this.search, e);
            layout.Children.Add(Card(list, 20));

            var inspector = new StackPanel { Spacing = 16 };
            var current = new StackPanel { Spacing = 14 };
            current.Children.Add(LocalText("已选线路", 16, "BydInk"));
            current.Children.Add(NodeSelectedCaption(profile));
            // Three captions: not connected; connected with a local fallback name or no name; or
            // connected with the node's reported name.
            if (!vpn.Connected)
                current.Children.Add(LocalText("尚未连接", 12, "BydSecondary"));
            else if (vpn.NodeNameIsLocalFallback || vpn.NodeName is null)
                current.Children.Add(LocalTemplateParts("当前连接：{node}", new Dictionary<string, string>(), new Dictionary<string, string> { ["node"] = vpn.NodeNameIsLocalFallback ? "自动匹配线路" : "VPN 已连接" }, 12, "BydSecondary"));
            else
                current.Children.Add(LocalTemplate("当前连接：{node}", "node", vpn.NodeName, 12, "BydSecondary"));
            // The label reflects saving, then connection state. The button needs a pending
            // selection, no save in progress and a signed-in profile.
            var save = LocalDesignAction(nodeSaving ? "正在保存…" : vpn.Connected ? "保存线路，下次连接生效" : "使用此线路", true);
            save.IsEnabled = nodeHasSelection && !nodeSaving && profile is not null;
            save.Click += async (_, _) => await SaveNodeSelectionAsync();
            current.Children.Add(save);
            inspector.Children.Add(Card(current, 18));

            var premium = new StackPanel { Spacing = 12 };
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            heading.Children.Add(NodeIcon("NodeCrown20", 20));
            heading.Children.Add(LocalText("铂金会员 · 解锁更多线路", 16, "BydGold"));
            premium.Children.Add(heading);
            // The perk lines are forced to white because the card's background is set to the
            // BydInk brush further down.
            foreach (var item in new[] { "可固定国家、省份与服务器", "支持中国大陆回国专线", "四端通用 · 同时登录 2 台设备" })
            {
                var text = LocalText(item, 12, "BydInk");
                text.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
                premium.Children.Add(text);
            }
            var upgrade = LocalDesignAction("查看铂金套餐", true, true);
            upgrade.Click += (_, _) => ChoosePlatinum();
            premium.Children.Add(upgrade);
            var premiumCard = Card(premium, 18);
            premiumCard.Background = Brush("BydInk");
            inspector.Children.Add(premiumCard);

            // The inbound usage tip is added only while a country is open.
            if (nodeCountry is not null)
            {
                var tip = new StackPanel { Spacing = 8 };
                tip.Children.Add(LocalText("回国线路使用提示", 16, "BydInk"));
                tip.Children.Add(LocalText("回国专线仅限铂金会员。选择省份后由后台在该省内匹配可用节点；维护中的线路不能选择。", 12, "BydSecondary"));
                inspector.Children.Add(Card(tip, 18));
            }

            // Narrow mode stacks the inspector under the list in column 0, row 1; wide mode places
            // it in column 1, row 0.
            Grid.SetColumn(inspector, narrow ? 0 : 1);
            Grid.SetRow(inspector, narrow ? 1 : 0);
            layout.Children.Add(inspector);
            var viewer = new ScrollViewer { Content = layout, HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // The load starts once the page is in the visual tree, and again on each later Loaded
            // of this same viewer.
            viewer.Loaded += async (_, _) => await LoadNodeCatalogAsync();
            return viewer;
        }
    }
}
