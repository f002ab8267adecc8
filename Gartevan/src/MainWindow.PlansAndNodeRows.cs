/*
 * Drives the membership and node pages of the main window. It loads the plan catalog and payment
 * channels, records the chosen tier, plan and channel, and builds node rows that search can
 * filter. Each choice method writes window fields and then navigates to its route again, so the
 * page is rebuilt from that state. Catalog loading and node search share those fields
 * (membershipCatalog, paymentChannels, nodeSearch and others) with the page builders.
 */
using System.Text.Json;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Gartevan;

public sealed partial class MainWindow
{
    async void RefreshMembershipCatalog(Grid plansGrid)
    {
        // Because && binds tighter than ||, a running load or a null accountClient stops the call
        // on its own. Otherwise it is skipped only while the catalog is under five minutes old
        // and, for a signed-in account, channels are already held. For example, a catalog three
        // minutes old with a signed-in user and null paymentChannels is loaded again.
        if (membershipCatalog is not null &&
            DateTimeOffset.UtcNow-membershipCatalogLoadedAt<TimeSpan.FromMinutes(5) &&
            (account?.Current is null || paymentChannels is not null) ||
            loadingMembershipCatalog || accountClient is null) return;
        // The flag is set before the first await so repeated calls return at the guard, and
        // finally clears it even after a failure.
        loadingMembershipCatalog=true;
        try
        {
            membershipCatalog=await accountClient.SendAsync(
                HttpMethod.Get,"/app/v1/plans",null,null);
            membershipCatalogLoadedAt=DateTimeOffset.UtcNow;
            if (account?.Current is {} profile)
            {
                // The generation is captured before awaiting. If the session changes while
                // channels load, the result is dropped rather than stored under the profile read
                // earlier.
                var generation=account.SessionGeneration;
                var channels=await account.PaymentChannelsAsync();
                if (account.SessionGeneration==generation)
                {
                    paymentChannels=channels;
                    paymentChannelsUid=profile.Uid;
                }
            }
            // The page is rebuilt with the new data only if the user is still on it.
            if (state.Route==ShellRoute.Membership) Navigate(ShellRoute.Membership);
        }
        catch (Exception error)
        {
            // On any failure, the grid's content is replaced by one retry button whose tooltip
            // carries the error text. Clicking it navigates to the membership route again.
            plansGrid.Children.Clear();
            var retry=new Button { Content="套餐加载失败，点击重试" };
            SetLocalContent(retry,"套餐加载失败，点击重试");
            SetLocalToolTip(retry,AccountError(error));
            retry.Click+=(_,_)=>Navigate(ShellRoute.Membership);
            plansGrid.Children.Add(retry);
        }
        finally{ loadingMembershipCatalog=false; }
    }

    async void OpenOrders(object s,RoutedEventArgs e)
    {
        if (account?.Current is null) Navigate(ShellRoute.Account);
        else await ShowOrdersDialog();
    }
    async void Redeem(object s,RoutedEventArgs e)=>await ShowRedeemDialog();
    async void Checkout(Button pay)=>await BeginCheckout(pay);

    bool IsSelectedTier(JsonElement plan)=>plan.GetProperty("tier").GetString()==membershipTier;
    bool IsSelectedPlan(JsonElement plan)=>plan.GetProperty("plan_id").GetString()==selectedPlanId;
    bool IsPreferredChannel(PaymentChannel channel)=>
        channel.Id==preferredPaymentChannel && channel.Enabled;
    /// <summary>
    /// Payment needs the preferred, enabled channel and a price at or above any minimum. A 100-cent
    /// minimum with a 99-cent plan fails, and no minimum always passes. GetProperty throws if
    /// price_cents is absent.
    /// </summary>
    bool CanPayWith(PaymentChannel channel,JsonElement readyPlan)=>
        channel.Id==preferredPaymentChannel && channel.Enabled
        && (!channel.MinimumAmountCents.HasValue
            || readyPlan.GetProperty("price_cents").GetInt64()
                >=channel.MinimumAmountCents.Value);

    void ChooseTier(string tier)
    {
        membershipTier=tier;
        // Clearing the plan keeps a plan of the previous tier from staying selected.
        selectedPlanId=null;
        Navigate(ShellRoute.Membership);
    }
    void ChoosePlan(string id)
    {
        selectedPlanId=id;
        Navigate(ShellRoute.Membership);
    }
    void ChoosePaymentChannel(PaymentChannel channel)
    {
        preferredPaymentChannel=channel.Id;
        Navigate(ShellRoute.Membership);
    }
    void ChoosePlatinum()
    {
        // As in ChooseTier, a plan of the old tier is no longer selected.
        if(membershipTier!="platinum")selectedPlanId=null;
        membershipTier="platinum";
        Navigate(ShellRoute.Membership);
    }

    void LeaveNodeCountry()
    {
        // With no country open, leaving goes back to the VPN page. Otherwise the country view
        // state is reset and the request revision is incremented before returning to the node
        // list.
        if(nodeCountry is null){Navigate(ShellRoute.Vpn);return;}
        nodeCountry=null;nodeAreasMode=false;nodeAreas=null;nodeLoadError=null;
        nodeSearch="";nodeRequestRevision+=1;nodeLoading=false;
        Navigate(ShellRoute.Nodes);
    }

    void AddNodeFilter(StackPanel filters,string key,string name,string current,bool area,bool localName=false)
    {
        // The chip whose key equals current is drawn with the tint and primary brushes.
        var button=new Button { Content=name,
            Background=Brush(current==key?"PriralorTint":"PriralorSurface"),
            Foreground=Brush(current==key?"PriralorPrimary":"PriralorSecondary"),
            CornerRadius=new CornerRadius(12),Padding=new Thickness(12,6,12,6) };
        if (localName) SetLocalContent(button,name);
        // The handler object carries the key, the area flag and a scope owned by this window.
        button.Click+=new NodeFilterChip{area=area,key=key,scope=new NodePageScope{owner=this}}.OnClick;
        filters.Children.Add(button);
    }

    void OpenAccount()=>Navigate(ShellRoute.Account);

    /// <summary>
    /// "all" matches every node, and a missing area_code compares as an empty string.
    /// </summary>
    bool InNodeAreaFilter(JsonElement node)=>
        nodeAreaFilter=="all" || Field(node,"area_code","")==nodeAreaFilter;
    bool InNodeCountry(JsonElement node)=>Field(node,"country_code","")==nodeCountry;

    void SelectAutoNode()
    {
        // A null node together with nodeHasSelection set to true records auto selection, as
        // distinct from no choice.
        nodeSelection=null;nodeHasSelection=true;nodeSelectionName="自动极速";
        nodeSelectionCaption=new BusinessNotice("自动极速",null,null);
        Navigate(ShellRoute.Nodes);
    }

    /// <summary>
    /// A blank search matches everything. Otherwise the match is a trimmed, case-insensitive
    /// substring test.
    /// </summary>
    bool SearchTextMatches(string text)=>string.IsNullOrWhiteSpace(nodeSearch) ||
        text.Contains(nodeSearch.Trim(),StringComparison.OrdinalIgnoreCase);

    void NodeRow(StackPanel rows,string title,string code,string subtitleSearch,TextBlock subtitle,int? latency,
        TextBlock load,string action,Func<Task> click,bool enabled) {
        // The four columns hold the badge (30), the text (star), the latency (72) and the action
        // (60).
        var grid = new Grid { ColumnSpacing=12 }; foreach (var w in new[] { new GridLength(30), new GridLength(1, GridUnitType.Star), new GridLength(72), new GridLength(60) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width=w });
        grid.Children.Add(CountryBadge(code));
        var text = new StackPanel { Spacing=2 }; text.Children.Add(Text(title,14,"PriralorInk")); text.Children.Add(subtitle);
        Grid.SetColumn(text,1); grid.Children.Add(text);
        var latencyPanel = new StackPanel { Spacing=2 }; var icon=new StackPanel { Orientation=Orientation.Horizontal,Spacing=4 };
        // Below 80 ms the icon is green, from 80 to 149 it is amber, and from 150 up it is red, so
        // 120 gives amber. With no latency there is no icon and a dash is shown.
        if(latency is {} value) icon.Children.Add(NodeIcon(value<80?"NodeSignalGreen14":value<150?"NodeSignalAmber14":"NodeSignalRed14",14));
        icon.Children.Add(Text(latency is {} liveLatency?$"{liveLatency} ms":"—",12,"PriralorSecondary"));
        latencyPanel.Children.Add(icon); latencyPanel.Children.Add(load); Grid.SetColumn(latencyPanel,2); grid.Children.Add(latencyPanel);
        var actionPanel=new StackPanel { Orientation=Orientation.Horizontal,Spacing=4,VerticalAlignment=VerticalAlignment.Center };
        if (action=="铂金") actionPanel.Children.Add(NodeIcon("NodeLock12",12));
        actionPanel.Children.Add(LocalText(action,12,"PriralorPrimary"));
        Grid.SetColumn(actionPanel,3);grid.Children.Add(actionPanel);
        // The Tag joins title, code and subtitle text so ApplyNodeSearch can filter on it. Rows
        // are disabled while nodeSaving is set.
        var row = new Button { Tag=$"{title} {code} {subtitleSearch}",Content=grid,IsEnabled=enabled && !nodeSaving,
            HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,
            Background=Brush("PriralorSurface"),BorderThickness=new Thickness(0),CornerRadius=new CornerRadius(12),
            Padding=new Thickness(12,10,12,10) };
        row.Click+=new NodeAction{click=click,scope=new NodePageScope{owner=this}}.OnClick;rows.Children.Add(row);
    }

    void ApplyNodeSearch(TextBox search,StackPanel rows)
    {
        nodeSearch=search.Text;
        // Filters in place without rebuilding the page. It covers top-level buttons except
        // NodeAuto and buttons one level down inside grids. A button without a string tag stays
        // visible only while the search is blank.
        foreach (var button in rows.Children.OfType<Button>().Where(b=>b.Name!="NodeAuto")
            .Concat(rows.Children.OfType<Grid>().SelectMany(g=>g.Children.OfType<Button>())))
        {
            button.Visibility=SearchTextMatches(button.Tag as string ?? "")
                ?Visibility.Visible:Visibility.Collapsed;
        }
    }

    void NodeSearchKeyDown(TextBox search,KeyRoutedEventArgs e)
    {
        // Enter stores the text and rebuilds the page. The event is marked handled so the key goes
        // no further.
        if (e.Key!=VirtualKey.Enter) return;
        nodeSearch=search.Text;
        Navigate(ShellRoute.Nodes);
        e.Handled=true;
    }
}
