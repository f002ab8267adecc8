/*
 * Refreshes the signed-in account and reacts to what changed: it cancels speed tests when the user
 * switches, shows at most one expiry notice per refresh (membership first, then trial), and
 * redraws the nodes or account page when the relevant fields differ. Both expiry dialogs share one
 * styling routine and the trialDialogOpen flag, which blocks refreshes and other expiry dialogs
 * while one is open. A deferred profile carries a membership lapse past an active checkout so its
 * notice appears afterwards. The file also resets node-page state, runs a redeem-card dialog and
 * builds the favorites page from stored bookmarks.
 */
using System;
using Microsoft.UI.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Gartevan.Data;
using Gartevan.Data.Network;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Search;
using Gartevan.Presentation.Shell;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Cryptography;
using Windows.System;
using Windows.Storage.Pickers;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.Cryptography;

using Windows.ApplicationModel;
using Windows.Foundation;
using Encoding = System.Text.Encoding;

namespace Gartevan;
public sealed partial class MainWindow
{
    private async Task RefreshAccount()
    {
        // Returns early when nobody is signed in or when another account, update, refresh or
        // expiry dialog is in progress. This keeps refreshes from overlapping and stops a restore
        // from swapping the profile under an open dialog.
        if(account?.Current is null||accountBusy||updateBusy||refreshingAccount||trialDialogOpen)return;
        refreshingAccount=true;
        // The pre-restore profile is kept so later steps can compare Uid, pin capability and email
        // binding and redraw only what changed.
        try{var previous=account.Current;
            await account.RestoreAsync().ConfigureAwait(true);
            if(previous?.Uid!=account.Current?.Uid)CancelSpeedtest();
            // The membership notice comes first. The trial notice is tried only when the
            // membership check returns false, so one refresh never shows both.
            if(!await ShowMembershipEndedIfNeeded(previous,account.Current).ConfigureAwait(true))await ShowTrialEndedIfNeeded().ConfigureAwait(true);
            // The nodes page is rebuilt through OpenNodesPage, which resets its selection, only
            // when the user changed or the pin capability flipped.
            if(state.Route==ShellRoute.Nodes&&(previous?.Uid!=account.Current?.Uid||previous?.Subscription.CanPinNode!=account.Current?.Subscription.CanPinNode))
                await OpenNodesPage().ConfigureAwait(true);
            // The account page re-renders when its entry card is not loaded yet, or when the
            // identity or email binding changed.
            if(state.Route==ShellRoute.Account&&(accountEntryCard?.IsLoaded!=true||previous?.Uid!=account.Current?.Uid||previous?.EmailBound!=account.Current?.EmailBound))
                Navigate(ShellRoute.Account);
        }catch(ApiException error){SetLocalAccountNotice(error.UserMessage);
            // If the restore left no signed-in user, an active VPN connection is dropped.
            // Disconnect errors are ignored so the notice handling still runs.
            if(account.Current is null&&vpn.Connected){try{await vpn.DisconnectAsync().ConfigureAwait(true);}catch(Exception){}}
            if(state.Route==ShellRoute.Nodes&&account.Current is null)Navigate(ShellRoute.Account);
            if(state.Route==ShellRoute.Account){
                // When the entry card is already on screen, the notice is pushed into it through
                // the callback and the method returns without rebuilding the page. The finally
                // block still runs.
                if(accountEntryCard?.IsLoaded??false){refreshAccountEntry?.Invoke(accountNotice);return;}
                Navigate(ShellRoute.Account);}
        }catch(Exception){}
        finally{refreshingAccount=false;UpdateSidebarAccountActions();
            // Runs after success or failure, so the operations and account routes always fall back
            // to the account page when no user is signed in.
            if((IsOperationsRoute(state.Route)||state.Route==ShellRoute.Account)&&account?.Current is null)Navigate(ShellRoute.Account);}
    }
    /// <summary>
    /// Replaces the dialog content with a gradient header (icon, title, description) above a
    /// benefits panel. It hides the built-in title with an empty template and zeroes the padding so
    /// the header reaches the edges. One gradient brush serves both the header and the primary
    /// button. Callers must set Title and the button texts first, because they are read here.
    /// </summary>
    private void StyleExpiryDialog(ContentDialog dialog,string description){var gradient=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,1)};gradient.GradientStops.Add(new(){Color=Color.FromArgb(255,122,220,255),Offset=0});gradient.GradientStops.Add(new(){Color=Color.FromArgb(255,62,143,255),Offset=.55});gradient.GradientStops.Add(new(){Color=Color.FromArgb(255,106,123,255),Offset=1});var header=new StackPanel{Spacing=10,Padding=new Thickness(24,28,24,22)};
        header.Children.Add(new Border{Width=64,Height=64,CornerRadius=new CornerRadius(32),BorderThickness=new Thickness(1.5),BorderBrush=new SolidColorBrush(Color.FromArgb(102,255,255,255)),Background=new SolidColorBrush(Color.FromArgb(51,255,255,255)),Child=new Image{Source=new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri("ms-appx:///Resources/Icons/IHourglass.svg")),Width=28,Height=28}});
        var title=LocalText(dialog.Title?.ToString()!,24,"PriralorInk");
        title.Foreground=new SolidColorBrush(Microsoft.UI.Colors.White);
        title.TextAlignment=TextAlignment.Center;
        header.Children.Add(title);
        var hint=LocalText(description,12,"PriralorInk");
        hint.Foreground=new SolidColorBrush(Microsoft.UI.Colors.White);
        hint.TextAlignment=TextAlignment.Center;
        header.Children.Add(hint);
        StackPanel content=new(){Name="ExpiryModalContent",Width=420};
        content.Children.Add(new Border{Child=header,Background=gradient,CornerRadius=new CornerRadius(24,24,0,0)});
        StackPanel body=new(){Spacing=14,Padding=new Thickness(24)};
        StackPanel benefits=new(){Spacing=6};
        benefits.Children.Add(LocalText("选择适合你的会员套餐",16,"PriralorInk"));
        benefits.Children.Add(LocalText("普通会员 · 自动匹配线路",12,"PriralorSecondary"));
        benefits.Children.Add(LocalText("铂金会员 · 回国专线 · 同时登录 2 台设备",12,"PriralorSecondary"));
        body.Children.Add(new Border{Child=benefits,Background=Brush("PriralorTint"),CornerRadius=new CornerRadius(14),Padding=new Thickness(14)});
        content.Children.Add(body);
        dialog.Content=content;
        SetLocalDialogTitle(dialog,dialog.Title?.ToString()!);
        // The returned buttons are registered for localized text using their current captions; a
        // caption that is not a string becomes empty.
        var (firstButton,secondButton)=FinishDesignDialog(dialog,body,false,false);
        SetLocalContent(firstButton,firstButton.Content as string??"");
        SetLocalContent(secondButton,secondButton.Content as string??"");
        dialog.TitleTemplate=(DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Visibility='Collapsed'/></DataTemplate>");
        dialog.Resources["ContentDialogPadding"]=new Thickness(0);
        dialog.Resources["ContentDialogCornerRadius"]=new CornerRadius(24);
        dialog.Resources["ContentDialogPrimaryButtonBackground"]=gradient;
        dialog.Resources["ContentDialogPrimaryButtonForeground"]=new SolidColorBrush(Microsoft.UI.Colors.White);
        dialog.Resources["ContentDialogMaxWidth"]=480d;}
    /// <summary>
    /// Returns true when a membership lapse was handled, meaning a dialog was shown now or had
    /// already been shown for this expiry. Returns false when no lapse applies or the notice was
    /// deferred, and RefreshAccount then tries the trial notice.
    /// </summary>
    private async Task<bool> ShowMembershipEndedIfNeeded(UserProfile? previous,UserProfile? current,Action<ContentDialog>? whenOpened=null)
    {var deferred=deferredMemberExpiry;if(deferred is not null&&current?.Uid==deferred.Uid&&previous?.Subscription.IsMember!=true)previous=deferred;
        // A deferred lapse is discarded once the current user differs from it, including sign-out,
        // where current is null.
        if(current?.Uid!=deferredMemberExpiry?.Uid)deferredMemberExpiry=null;
        // If the same user went from member to non-member while a checkout is open or starting,
        // the old profile is remembered and nothing is shown yet.
        if(previous is not null&&current is not null&&previous.Uid==current.Uid&&previous.Subscription.IsMember&&!current.Subscription.IsMember&&(checkoutDialogOpen||checkoutStarting)){deferredMemberExpiry=previous;return false;}
        if(previous is null||current is null||previous.Uid!=current.Uid||!previous.Subscription.IsMember
        ||current.Subscription.IsMember||current.Status!="active"
        ||trialDialogOpen||promotionDialogOpen||checkoutDialogOpen||checkoutStarting||checkoutStarting)return false;
        // The dedup key joins the uid with the old expiry in Unix seconds. For example, uid u1
        // expiring at 1000 gives "u1:1000", and a missing expiry gives "u1:".
        var key=current.Uid+":"+previous.Subscription.ExpireAt?.ToUnixTimeSeconds();
        // An already-seen key returns true without a dialog, so the trial notice does not appear
        // in its place. The VPN is disconnected before the dialog tells the user that renewal is
        // needed for VPN use.
        if(memberExpiryNoticeKey==key)return true;if(vpn.Connected)await vpn.DisconnectAsync().ConfigureAwait(true);deferredMemberExpiry=null;
        trialDialogOpen=true;var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="会员已到期",Content="你的会员已到期。续费后即可继续使用 VPN，浏览器仍可正常使用。",PrimaryButtonText="续费会员",
            CloseButtonText="暂不续费，仅使用搜索浏览",DefaultButton=ContentDialogButton.Primary};StyleExpiryDialog(dialog,(dialog.Content as string)??"");if(whenOpened!=null)dialog.Opened+=(_,_)=>whenOpened(dialog);
        // The key is recorded only after the dialog closes. If showing the dialog throws, the key
        // stays unset, the finally block clears the flag, and a later refresh can try again.
        try{var result=await ShowAccountDialogAsync(dialog).ConfigureAwait(true);memberExpiryNoticeKey=key;
            // The primary button preselects the tier the user had, platinum or vip, before opening
            // the membership page.
            if(IsDesignPrimary(dialog,result)){membershipTier=previous.Subscription.IsPlatinum?"platinum":"vip";Navigate(ShellRoute.Membership);}
        }finally{trialDialogOpen=false;}
        return true;
    }
    /// <summary>
    /// Targets non-members whose trial status is "ended", at most once per uid via trialNoticeUid.
    /// verifiedUser lets a caller pass a freshly fetched profile instead of account.Current. The
    /// dialog is skipped when Root has no XamlRoot.
    /// </summary>
    private async Task ShowTrialEndedIfNeeded(UserProfile? verifiedUser=null,Action<ContentDialog>? whenOpened=null)
    {var user=verifiedUser??account?.Current;
        if(user is null||user.Subscription.IsMember||user.Trial.Status!="ended"||
           trialNoticeUid==user.Uid||trialDialogOpen||promotionDialogOpen||Root.XamlRoot is null)return;
        trialDialogOpen=true;
        // An EndReason of "traffic_exhausted" switches the title and text to the wording for
        // used-up trial traffic.
        var reachedLimit=user.Trial.EndReason=="traffic_exhausted";
        var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=reachedLimit?"免费试用流量已用完":"免费试用已结束",
            Content=reachedLimit
                ? "你的免费试用流量已用完。开通会员后即可继续使用 VPN，浏览器仍可正常使用。"
                : "你的免费试用已结束。开通会员后即可继续使用 VPN，浏览器仍可正常使用。",
            PrimaryButtonText="立即开通会员",CloseButtonText="暂不开通，仅使用搜索浏览",
            DefaultButton=ContentDialogButton.Primary};StyleExpiryDialog(dialog,(dialog.Content as string)??"");if(whenOpened!=null)dialog.Opened+=(_,_)=>whenOpened(dialog);
        try{var result=await ShowAccountDialogAsync(dialog).ConfigureAwait(true);
            // The uid is marked as notified after the dialog closes, whichever button was pressed.
            trialNoticeUid=user.Uid;if(IsDesignPrimary(dialog,result))Navigate(ShellRoute.Membership);
        }finally{trialDialogOpen=false;}
    }
    /// <summary>
    /// Without a user, this goes to the account page. Otherwise every node field returns to its
    /// default (automatic selection, filter "all", no catalog, area or error) before navigating.
    /// All work is synchronous, so a completed task is returned.
    /// </summary>
    private Task OpenNodesPage()
    {
        if(account is null||account.Current is null){Navigate(ShellRoute.Account);return Task.CompletedTask;}
        nodeRequestRevision++;nodeLoading=false;nodeHasSelection=false;nodeSelection=null;nodeSelectionName="自动极速";nodeSelectionCaption=new BusinessNotice("自动极速");
        nodeAreasMode=false;nodeCatalog=null;nodeAreas=null;nodeCountry=null;nodeCountryName=null;nodeFilter="all";nodeSearch="";nodeLoadError=null;
        Navigate(ShellRoute.Nodes);return Task.CompletedTask;
    }
    private async Task ShowRedeemDialog()
    {var number=new TextBox{Header="卡号",PlaceholderText="输入 2 位字母及 10 位数字",MaxLength=12};
        var secret=new PasswordBox{Header="卡密",MaxLength=15};SetLocalHeader(number,"卡号");SetLocalPlaceholder(number,"输入 2 位字母及 10 位数字");SetLocalHeader(secret,"卡密");
        var message=LocalText("卡密区分大小写。赠送天数以本次兑换结果为准。",14,"PriralorSecondary");
        StackPanel panel=new(){Spacing=16};panel.Children.Add(number);panel.Children.Add(secret);panel.Children.Add(message);
        var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="兑换卡密",Content=panel,
            PrimaryButtonText="确认兑换",CloseButtonText="取消"};
        SetLocalDialogTitle(dialog,"兑换卡密");SetLocalDialogPrimary(dialog,"确认兑换");SetLocalDialogClose(dialog,"取消");
        // The key is reused while the same number and secret are resubmitted, so a retry after a
        // failure sends the same key. The key is regenerated when either field changes; the pair
        // is compared as number, newline, secret.
        var key=Guid.NewGuid().ToString("D");string previousInput="";bool sending=false;
        // Cancelling the click keeps the dialog open during and after redemption so the result can
        // be shown inside it. The sending flag ignores repeated clicks.
        dialog.PrimaryButtonClick+=async(_,e)=>{e.Cancel=true;if(sending||account?.Current is null)return;var input=number.Text.Trim().ToUpperInvariant()+"\n"+secret.Password;
            if(input!=previousInput){key=Guid.NewGuid().ToString("D");previousInput=input;}
            sending=true;dialog.IsPrimaryButtonEnabled=dialog.IsSecondaryButtonEnabled=number.IsEnabled=secret.IsEnabled=false;
            try{var receipt=await account.RedeemAsync(number.Text.Trim().ToUpperInvariant(),secret.Password,key).ConfigureAwait(true);
                // Clearing the remembered input after success means any later submit gets a new
                // key.
                secret.Password="";previousInput="";
                // Converted receipts show AddedSeconds as days with up to two decimals, for
                // example 302400 seconds gives "3.5". Otherwise the days shown are added plus
                // bonus days, for example 30+7 gives "37".
                SetLocalTemplate(message,receipt.Converted
                    ? "兑换成功，按等级折算到账 {days} 天（赠送 {bonus} 天已计入折算）。"
                    : "兑换成功，已到账 {days} 天（含赠送 {bonus} 天）。",new Dictionary<string,string>{
                        ["days"]=receipt.Converted
                            ? TimeSpan.FromSeconds(receipt.AddedSeconds).TotalDays.ToString("0.##",CultureInfo.InvariantCulture)
                            : (receipt.AddedDays+receipt.BonusDays).ToString(CultureInfo.InvariantCulture),
                        ["bonus"]=receipt.BonusDays.ToString(CultureInfo.InvariantCulture)});
                SetLocalDialogPrimary(dialog,"已兑换");SetLocalDialogClose(dialog,"完成");
            }catch(Exception error){SetLocalText(message,AccountError(error));dialog.IsPrimaryButtonEnabled=true;number.IsEnabled=secret.IsEnabled=true;}
            finally{sending=false;}};
        // Closing is blocked while a request is in flight, so the dialog cannot be dismissed
        // before a pending redemption result arrives.
        dialog.Closing+=(_,e)=>{if(sending)e.Cancel=true;};
        // After the dialog closes, the secret is cleared again and the account page is redrawn so
        // it can reflect any redeemed time.
        await ShowAccountDialogAsync(dialog).ConfigureAwait(true);secret.Password="";
        if(state.Route==ShellRoute.Account)Navigate(ShellRoute.Account);
    }
    /// <summary>
    /// Bookmarks map a URL key to an optional title. Each row shows the title, or the URL when the
    /// title is blank.
    /// </summary>
    private UIElement FavoritesPage()
    {
        StackPanel panel=new(){Spacing=14};
        panel.Children.Add(LocalText("收藏",24,"PriralorInk"));
        try
        {
            // Any read failure skips the list and shows a file-access hint instead.
            var bookmarks=BrowserView.ReadBookmarks();
            if(bookmarks.Count==0)
                panel.Children.Add(LocalText("浏览网页时，点击“收藏当前网页”即可保存",14,"PriralorSecondary"));
            foreach(var entry in bookmarks)
            {
                var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12};
                Button open=new(){Content=string.IsNullOrWhiteSpace(entry.Value)?entry.Key:entry.Value,MaxWidth=600};
                open.Click+=async(_,_)=>
                {if(Uri.TryCreate(entry.Key,UriKind.Absolute,out var address)&&BrowserAddress.IsAllowed(address)){Navigate(ShellRoute.Browser);await browser.OpenBookmarkAsync(address);}};
                Button remove=new(){Content="删除"};SetLocalContent(remove,"删除");
                // Removal rereads the stored bookmarks instead of reusing the captured list,
                // removes this key, writes the result back and navigates again to rebuild the
                // page. A failure appends an error line to the panel.
                remove.Click+=(_,_)=>{try{var next=BrowserView.ReadBookmarks();next.Remove(entry.Key);BrowserView.WriteBookmarks(next);Navigate(ShellRoute.Favorites);}catch(Exception){panel.Children.Add(LocalText("删除失败，请重试",14,"PriralorInk"));}};
                row.Children.Add(open);row.Children.Add(remove);panel.Children.Add(row);
            }
        }
        catch(Exception)
        {panel.Children.Add(LocalText("收藏记录暂时无法读取，请检查本地文件访问权限",14,"PriralorInk"));}
        return new ScrollViewer{Content=Card(panel,24)};
    }
}
