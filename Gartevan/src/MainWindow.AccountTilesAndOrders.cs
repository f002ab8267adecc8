/*
 * Builds the account page's grid of tiles and two of the dialogs those tiles open: an account
 * overview with a copyable UID, and an order history with paging and resumable payments.
 * RebuildAccountTiles lays out the buttons row by row and turns any exception from a tile's action
 * into an error dialog. The overview dialog registers itself in operationsDialog and
 * operationsInvalidation, and it dismisses itself once its account, session or view generation
 * changes. The orders dialog loads pages by cursor, and a resumed payment starts only after that
 * dialog has closed, using the session generation read at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Gartevan.Presentation.Shell;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// columns must be positive, because Tile places each tile with index % columns and index /
    /// columns.
    /// </summary>
    private void RebuildAccountTiles(Grid tiles, int columns)
    {
        // The grid is emptied first, so it can be rebuilt with another column count.
        tiles.Children.Clear(); tiles.RowDefinitions.Clear(); tiles.ColumnDefinitions.Clear();
	    // Each column gets an equal star share, so with three columns each one takes a third of
	    // the width.
	    for (var i = 0; i < columns; i++) tiles.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
	    void Tile(string icon, string title, string detail, Func<Task> open, bool enabled = true)
	    {
		    // The position comes from the child count before this tile is added, so each tile's
		    // index is its zero-based place in the call order.
		    var index = tiles.Children.Count;
		    // A new auto-height row is added each time a tile starts a row. With 12 tiles and 3
		    // columns this makes 4 rows, and the tenth tile lands in row 3, column 0. Tiles must
		    // be added through Tile, in order, for the indices to hold.
		    if (index % columns == 0) tiles.RowDefinitions.Add(new() { Height = GridLength.Auto });
		    var content = new StackPanel { Spacing = 6 };
		    content.Children.Add(new Image { Source = new SvgImageSource(new($"ms-appx:///Resources/Icons/{icon}.svg")), Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Left });
		    content.Children.Add(LocalText(title, 15, "PriralorInk"));
		    content.Children.Add(LocalText(detail, 12, "PriralorSecondary"));
		    // accountBusy is read once, while the tile is built, so a later change in it only
		    // shows after another rebuild.
		    var tile = new Button
		    {
			    Name = "AccountTile" + index, Content = content, IsEnabled = enabled && !accountBusy,
			    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
			    Padding = new(16), CornerRadius = new(16), Background = Brush("PriralorSurface"),
		    };
		    // The action is awaited inside try, so an exception it throws, either directly or from
		    // its task, is shown as an error dialog instead of escaping the async event handler.
		    tile.Click += async (_, _) => { try { await open(); } catch (Exception exception) { await ShowAccountInfo("暂时无法完成操作", AccountError(exception)); } };
		    // With 3 columns, index 7 lands in row 2, column 1.
		    Grid.SetRow(tile, index / columns); Grid.SetColumn(tile, index % columns);
		    tiles.Children.Add(tile);
	    }
	    Tile("AccountOrders", "我的订单", "查看购买与兑换记录", () => ShowOrdersDialog());
	    Tile("AccountDevices", "设备管理", "查看已登录设备", () => ShowDevices());
	    // When there is no account or no user, the null checks fall through to false and the
	    // bind-email dialog opens.
	    Tile("AccountSecurity", "账号与安全", "邮箱、密码与已登录设备", async () => { if (account?.Current?.EmailBound ?? false) await ShowAccountSecurityDialog(); else await ShowBindEmailDialog(); });
	    Tile("AccountPlatinum", "铂金会员特权", "回国专线 · 同时登录 2 台设备", () => Upgrade());
    	    Tile("AccountInvite", "邀请好友", "查看我的邀请码", () => Invite());
	    Tile("AccountOrders", "消息中心", "查看通知与未读消息", () => Messages());
	    Tile("AccountSecurity", "在线客服", "常见问题与客服工单", () => Support());
	    Tile("AccountSecurity","设置", "连接、隐私与窗口设置", () => SettingsFromAccount());
	    Tile("AccountAbout", "关于我们", "PRIRALOR · service-portal.example", () => ShowAccountAbout());
	    Tile("AccountOrders", "兑换卡密", "已有卡密，立即兑换", () => ShowRedeemDialog());
	    Tile("AccountSecurity", "账号概览", "查看账号信息", () => ShowAccountOverviewDialog(false));
	    // The terms tile navigates at once and returns a completed task to fit the Func<Task>
	    // signature.
	    Tile("AccountAbout", "用户协议", "服务条款", () => { Navigate(ShellRoute.Terms); return Task.CompletedTask; });
    }
    private async Task ShowAccountOverviewDialog(bool exists=true)
    {
        // Returns at once when there is no repository or no signed-in user.
        if (account is not { Current: { } user }) return;
        // These snapshots are what IsCurrent later compares against.
        var repository=account;var uid=user.Uid;var generation=repository.SessionGeneration;var view=operationsViewGeneration;
        var lifetime=new CancellationTokenSource();var closed=false;
        var panel=new StackPanel{Spacing=12,Padding=new(28)};panel.Children.Add(LocalText("账号概览",22,"PriralorInk"));
        var ownerTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        ContentDialog dialog=null!;
        // The dialog stays current only while the root is loaded, the dialog has not closed, and
        // the repository, UID, session generation and view generation all still match the
        // snapshot.
        bool IsCurrent() => Root.IsLoaded&&!closed&&!lifetime.IsCancellationRequested&&account==repository&&repository.Current?.Uid==uid&&repository.SessionGeneration==generation&&operationsViewGeneration==view;
        // The closed flag makes Close run only once. The shared operationsDialog and
        // operationsInvalidation fields are cleared only while they still point at this dialog, so
        // a newer dialog's registration survives.
        void Close(){if(closed)return;closed=true;lifetime.Cancel();ownerTimer.Stop();panel.Children.Clear();if(operationsInvalidation is { } invalidation&&invalidation.Dialog==dialog)operationsInvalidation=null;if(operationsDialog==dialog)operationsDialog=null;}
        // Close runs before Hide. The Closing handler then calls Close again, which returns early.
        void Dismiss(){Close();dialog.Hide();}
        void item(string label,string code)
        {
            // Copying does nothing once the dialog is stale. Otherwise it puts the code on the
            // clipboard as text and relabels the button.
            var copy=LocalDesignAction("复制",false);copy.Click+=(_,_)=>{if(!IsCurrent())return;var package=new DataPackage();package.SetText(code);Clipboard.SetContent(package);SetLocalContent(copy,"已复制",null,null);};
            panel.Children.Add(new StackPanel{Spacing=6,Children={LocalText(label,12,"PriralorSecondary"),Text(code,16,"PriralorInk"),copy}});
        }
        item("账号 UID",uid);
        dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Content=new StackPanel{Width=360,Children={panel}},CloseButtonText="关闭"};SetLocalDialogClose(dialog,"关闭");FinishDesignDialog(dialog,(StackPanel)dialog.Content);
        dialog.Closing+=(_,_)=>Close();
        // Every second the timer checks IsCurrent and dismisses the dialog when it turns false,
        // for example after sign-out or a change of session generation.
        ownerTimer.Tick+=(_,_)=>{if(!IsCurrent())Dismiss();};
        // Storing Dismiss lets other code close this dialog through operationsInvalidation.
        operationsDialog=dialog;operationsInvalidation=(dialog,Dismiss);
        ownerTimer.Start();
        await dialog.ShowAsync();
    }
    private async Task<string?> ShowOrdersDialog()
    {
        // A null cursor means the first page. The loading flag keeps the Opened handler and the
        // more button from running overlapping loads.
        var loading=false;string? cursor=null;string? continueOrderId=null;ContentDialog? ordersDialog=null;
        var notice=LocalText("正在加载…",13,"PriralorSecondary");var more=LocalDesignAction("加载更多",false,false);var rows=new StackPanel{Spacing=16};rows.Children.Add(more);
        async Task LoadAsync()
        {
            // Skips when a load is already running or no user is signed in.
            if(loading||account?.Current is null)return;
            loading=true;more.IsEnabled=false;
            try
            {
                var page=await account.OrdersAsync(cursor);
                // The empty message appears only when the first page has no orders. Any other page
                // clears the notice.
                if(page.Orders.Count==0&&cursor==null)SetLocalText(notice,"暂无订单记录");else SetUserText(notice,"");
                foreach(var order in page.Orders)
                {
                    var item=new StackPanel{Spacing=6};
                    item.Children.Add(Text(order.PlanName,16,"PriralorInk"));
                    // The amount in cents is divided as a decimal and formatted with the invariant
                    // culture, so 1999 becomes "19.99" whatever the locale.
                    item.Children.Add(LocalTemplateParts("{status} · {amount} {currency}",new Dictionary<string,string>{{"amount",(order.AmountCents/100m).ToString("0.00",CultureInfo.InvariantCulture)},{"currency",order.Currency}},new Dictionary<string,string>{{"status",order.StatusName}},14,"PriralorInk"));
                    item.Children.Add(LocalPlanDuration(order.DurationDays,order.BonusDays,14,"PriralorSecondary"));
                    item.Children.Add(LocalTemplate("订单号 {number}\n{time}",new Dictionary<string,string>{{"number",order.Number},{"time",order.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}},14,"PriralorSecondary"));
                    // Only unpaid states can be resumed. The chosen order id is returned once the
                    // dialog closes.
                    // Payment cannot start inside this dialog, so the order id is stored and
                    // the dialog hidden; checkout opens only after the dialog has closed.
                    if(order.Status is "created" or "pending" or "underpaid"){var resume=LocalDesignAction("继续支付",true,false);resume.Click+=(_,_)=>{continueOrderId=order.Id;ordersDialog?.Hide();};item.Children.Add(resume);}
                    // Inserting before the last child keeps the more button at the bottom of the
                    // list.
                    rows.Children.Insert(rows.Children.Count-1,item);
                }
                cursor=page.NextCursor;
                SetLocalContent(more,"加载更多",null,null);
                // A null NextCursor hides the button, which ends paging.
                more.Visibility=cursor==null?Visibility.Collapsed:Visibility.Visible;
            }
            catch(Exception exception){SetLocalText(notice,AccountError(exception));SetLocalContent(more,"重试",null,null);more.Visibility=Visibility.Visible;}
            finally{loading=false;more.IsEnabled=true;}
        }
        more.Click+=async(_,_)=>await LoadAsync();
        ordersDialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="订单记录",
            Content=new StackPanel{Spacing=12,MinWidth=360,Children={notice,new ScrollViewer{Content=rows,MaxHeight=360}}},
            CloseButtonText="关闭"};SetLocalDialogTitle(ordersDialog,"订单记录");SetLocalDialogClose(ordersDialog,"关闭");
        // The first page loads when the dialog opens, not when it is built.
        ordersDialog.Opened+=async(_,_)=>await LoadAsync();
        await ShowAccountDialogAsync(ordersDialog).ConfigureAwait(true);
        // Runs only after the dialog has closed. The session generation is read here and passed to
        // both the order fetch and the checkout.
        if(continueOrderId is not null&&account?.Current is not null){
            var generation=account.SessionGeneration;
            try{var checkout=await account.GetPayableOrderAsync(continueOrderId,generation).ConfigureAwait(true);
                await ShowCheckout(checkout,generation).ConfigureAwait(true);
            }catch(Exception error){await ShowAccountInfo("订单暂时无法读取",AccountError(error));}
        }
        // Returns the chosen order id, or null if none was chosen. The id is returned even when
        // reading the order failed.
        return continueOrderId;
    }
}
