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
    private void RebuildAccountTiles(Grid tiles, int columns)
    {
        tiles.Children.Clear(); tiles.RowDefinitions.Clear();
        void row(string icon,string title,string subtitle,Func<Task> action,bool enabled=true) {
            var index=tiles.Children.Count;
            // A new auto-height row is added each time a row fills up, so with 2 columns tiles 0
            // and 1 share row 0 and tile 2 starts row 1.
            if(index%columns==0)tiles.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            var grid=new Grid{ColumnSpacing=12}; grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
            grid.Children.Add(new Border{Background=Brush("PriralorTint"),Width=42,Height=42,CornerRadius=new(13),Child=new Image{Source=new SvgImageSource(new Uri($"ms-appx:///Resources/Icons/{icon}.svg")),Width=20,Height=20}});
            var text=new StackPanel{Spacing=2,VerticalAlignment=VerticalAlignment.Center}; text.Children.Add(LocalText(title,14,"PriralorInk"));text.Children.Add(LocalText(subtitle,12,"PriralorSecondary"));Grid.SetColumn(text,1);grid.Children.Add(text);var chevron=LocalText("›",16,"PriralorSecondary");chevron.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(chevron,2);grid.Children.Add(chevron);
            // Exceptions from any tile action are caught here and shown in a dialog, so a failing
            // action never escapes the async click handler.
            var b=new Button{Name="AccountTile"+index,Content=grid,Padding=new(16),CornerRadius=new(18),Background=Brush("PriralorSurface"),BorderThickness=new(0),HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,IsEnabled=enabled};b.Click+=async(_,_)=>{try{await action();}catch(Exception exception){await ShowAccountInfo("暂时无法完成操作",AccountError(exception));}};Grid.SetColumn(b,index%columns);Grid.SetRow(b,index/columns);tiles.Children.Add(b);
        }
        var signedIn=account?.Current is not null;
        row("ph-user","账号概览","查看账号信息",()=>ShowAccountOverviewDialog(false));
        row("ph-crown","升级会员","白金会员权益",()=>{membershipTier="platinum";Navigate(ShellRoute.Membership);return Task.CompletedTask;});
        row("ph-devices","设备管理","查看和更换设备",()=>{Navigate(ShellRoute.Devices);return Task.CompletedTask;});
        // An account with a bound e-mail opens the security dialog, and one without opens the
        // binding dialog.
        row("ph-key","密码保护","绑定邮箱找回账号",async()=>{if(account?.Current?.EmailBound??false)await ShowAccountSecurityDialog();else await ShowBindEmailDialog();});
        row("ph-clipboard-text","用户协议","服务条款",()=>{Navigate(ShellRoute.Terms);return Task.CompletedTask;});
        row("ph-headset","联系客服","售后支持",()=>{Navigate(ShellRoute.Support);return Task.CompletedTask;});
        row("ph-question","帮助中心","常见问题",()=>{Navigate(ShellRoute.Support);return Task.CompletedTask;});
        row("ph-info","关于我们","版本与官网",()=>ShowAccountInfo("关于 PRIRALOR","PRIRALOR 浏览器\n官网：browser-home.example\n账号权益在 Android、Mac、Windows、iOS 通用。"));
        // The sign-out tile is disabled when no one is signed in.
        row("ph-sign-out","退出登录","退出当前账号",()=>RequestAccountLogoutAsync(),signedIn);
    }
    private async Task ShowBindEmailDialog()
    {
        if (account is not { Current: { } user }) return;
        var bindingAccount=account; var generation=bindingAccount.SessionGeneration;
        var busy=false;
        var email=AppTextBox(); var code=AppTextBox("邮箱验证码"); var password=new PasswordBox{Header="新密码",PlaceholderText="8–64 位字母和数字",Height=46,CornerRadius=new(10),Background=Brush("PriralorSurface")};
        var notice=LocalText("正在读取邮箱验证要求…",13,"PriralorSecondary");var send=Button("发送验证码",false);var retrySettings=Button("重新读取");var bindingLifetime=new CancellationTokenSource();var closed=false;var codeRequired=false;var settingsLoaded=false;var actions=ActionButtons("绑定","返回");actions.Item1.IsEnabled=false;send.IsEnabled=false;retrySettings.Visibility=Visibility.Collapsed;code.Visibility=send.Visibility=Visibility.Collapsed;
        // Send and bind stay disabled until the verification settings have loaded, since without
        // them it is unknown whether a code must be sent.
        void Busy(bool value){busy=value;send.IsEnabled=!value&&settingsLoaded;actions.Item1.IsEnabled=!value&&settingsLoaded;actions.Item2.IsEnabled=!value;}
        // Results are dropped unless the dialog is still open and the same repository, user and
        // session generation are current, so a settings reply that arrives after sign-out or an
        // account switch never reveals or hides the code field.
        async Task LoadSettingsAsync(){retrySettings.IsEnabled=false;SetLocalText(notice,"正在读取邮箱验证要求…");try{var required=await bindingAccount.EmailBindCodeRequiredAsync(generation,bindingLifetime.Token);if(closed||account!=bindingAccount||bindingAccount.Current?.Uid!=user.Uid||bindingAccount.SessionGeneration!=generation)return;codeRequired=required;settingsLoaded=true;code.Visibility=send.Visibility=required?Visibility.Visible:Visibility.Collapsed;retrySettings.Visibility=Visibility.Collapsed;SetLocalText(notice,required?"请输入邮箱验证码并设置密码，绑定后可换设备找回账号。":"绑定当前账号后，可在其他设备用邮箱找回会员。密码须为 8–64 位，包含字母和数字。");}catch(Exception){if(!closed){SetLocalText(notice,"验证规则加载失败，请重试。");retrySettings.Visibility=Visibility.Visible;}}finally{retrySettings.IsEnabled=true;if(!closed)Busy(false);}}
        retrySettings.Click+=async(_,_)=>await LoadSettingsAsync();
        send.Click+=async(_,_) => { if(busy||!settingsLoaded||!codeRequired)return; Busy(true); try { await bindingAccount.SendBindEmailCodeAsync(email.Text.Trim(),generation); SetLocalText(notice,"验证码已发送，请查看邮箱。");} catch(Exception exception) { SetLocalText(notice,AccountError(exception));} finally { Busy(false); }};
        var panel=Panel(Title("绑定邮箱"),Eyebrow("账号安全"),Field("邮箱",email),code,send,password,retrySettings,notice,Row(actions.Item1,actions.Item2));var dialog=CommandDialog(null,"",panel,new Size(360,452),null);
        // The password box is cleared on both success and failure, so a typed password does not
        // stay in the control. Busy is released before Hide because Closing refuses to close while
        // busy.
        actions.Item1.Click+=async(_,_) => {if(busy||!settingsLoaded)return;Busy(true);try {await bindingAccount.BindEmailAsync(email.Text.Trim(),password.Password,codeRequired?code.Text.Trim():null,generation);password.Password="";Busy(false);dialog.Hide();if(state.Route==ShellRoute.Account)Navigate(ShellRoute.Account);}catch(Exception exception){password.Password="";SetLocalText(notice,AccountError(exception));}finally{if(!closed)Busy(false);}};
        actions.Item2.Click += (_,_) => { if(!busy)dialog.Hide(); };
        // While a send or bind call is in flight, closing is cancelled so the awaited call never
        // updates a dismissed dialog; otherwise closing marks the dialog closed and cancels the
        // pending settings load.
        dialog.Closing += (_, eventArgs) => { if (busy) { eventArgs.Cancel = true; return; } closed=true; bindingLifetime.Cancel(); };
        dialog.Opened+=async(_,_)=>await LoadSettingsAsync();
        await dialog.ShowAsync();
    }
    private async Task ShowAccountOverviewDialog(bool exists=true)
    {
        if (account is not { Current: { } user }) return;
        var repository=account;var uid=user.Uid;var generation=repository.SessionGeneration;var view=operationsViewGeneration;
        var lifetime=new CancellationTokenSource();var closed=false;
        var panel=Panel(Title("账号概览"));
        var ownerTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        ContentDialog dialog=null!;
        // The overview counts as current only while the window root is loaded, this dialog is
        // open, and the account, user, session generation and operations view all still match the
        // values captured when it opened.
        bool IsCurrent() => Root.IsLoaded&&!closed&&!lifetime.IsCancellationRequested&&account==repository&&repository.Current?.Uid==uid&&repository.SessionGeneration==generation&&operationsViewGeneration==view;
        // Close is idempotent, and it clears the shared operations slots only if they still point
        // at this dialog, so a newer dialog that has taken them over is left untouched.
        void Close(){if(closed)return;closed=true;lifetime.Cancel();ownerTimer.Stop();panel.Children.Clear();if(operationsInvalidation is { } invalidation&&invalidation.Item1==dialog)operationsInvalidation=null;if(operationsDialog==dialog)operationsDialog=null;}
        void Dismiss(){Close();dialog.Hide();}
        void item(string label,string code)
        {
            // Copying is ignored once the dialog is stale, so an old UID cannot reach the
            // clipboard after the account has changed.
            var copy=Button("复制");copy.Click+=(_,_)=>{if(!IsCurrent())return;var package=new DataPackage();package.SetText(code);Clipboard.SetContent(package);SetLocalContent(copy,"已复制",null,null);};
            panel.Children.Add(new StackPanel{Spacing=6,Children={LocalText(label,12,"PriralorSecondary"),Text(code,16,"PriralorInk"),copy}});
        }
        item("账号 UID",uid);
        dialog=CommandDialog(null,"",panel,new Size(360,300),null);
        dialog.Closing+=(_,_)=>Close();
        // Polling once a second dismisses the overview as soon as the session or view it was
        // opened for is no longer current, so a stale UID is never left on screen.
        ownerTimer.Tick+=(_,_)=>{if(!IsCurrent())Dismiss();};
        operationsDialog=dialog;operationsInvalidation=(dialog,Dismiss);
        ownerTimer.Start();
        await dialog.ShowAsync();
    }
    private async Task<string?> ShowOrdersDialog()
    {
        var loading=false;string? cursor=null;string? continueOrderId=null;ContentDialog? ordersDialog=null;
        var notice=LocalText("正在加载…",13,"PriralorSecondary");var more=LocalDesignAction("加载更多",false,false);var rows=new StackPanel{Spacing=16};rows.Children.Add(more);
        async Task LoadAsync()
        {
            // The loading flag stops the Opened load and a click from fetching the same cursor
            // twice.
            if(loading||account?.Current is null)return;
            loading=true;more.IsEnabled=false;
            try
            {
                var page=await account.OrdersAsync(cursor);
                // The empty message appears only for an empty first page. An empty later page just
                // stops paging.
                if(page.Orders.Count==0&&cursor==null)SetLocalText(notice,"暂无订单记录");else SetUserText(notice,"");
                foreach(var order in page.Orders)
                {
                    var item=new StackPanel{Spacing=6};
                    item.Children.Add(Text(order.PlanName,16,"PriralorInk"));
                    // The amount is stored in cents and formatted with the invariant culture, for
                    // example 1990 gives "19.90" whatever the user's locale.
                    item.Children.Add(LocalTemplateParts("{status} · {amount} {currency}",new Dictionary<string,string>{{"amount",((decimal)order.AmountCents/100m).ToString("0.00",CultureInfo.InvariantCulture)},{"currency",order.Currency}},new Dictionary<string,string>{{"status",order.StatusName}},14,"PriralorInk"));
                    item.Children.Add(LocalPlanDuration(order.DurationDays,order.BonusDays,14,"PriralorSecondary"));
                    item.Children.Add(LocalTemplate("订单号 {number}\n{time}",new Dictionary<string,string>{{"number",order.Number},{"time",order.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}},14,"PriralorSecondary"));
                    // Only unpaid states can be resumed. The chosen order id is returned once the
                    // dialog closes.
                    if(order.Status is "created" or "pending" or "underpaid"){var resume=LocalDesignAction("继续支付",true,false);resume.Click+=(_,_)=>{continueOrderId=order.Id;ordersDialog?.Hide();};item.Children.Add(resume);}
                    // Orders are inserted before the last child, which keeps the load-more button
                    // at the bottom of the list.
                    rows.Children.Insert(rows.Children.Count-1,item);
                }
                // A null next cursor marks the last page and hides the load-more button.
                cursor=page.NextCursor;
                SetLocalContent(more,"加载更多",null,null);
                more.Visibility=cursor==null?Visibility.Collapsed:Visibility.Visible;
            }
            catch(Exception exception){SetLocalText(notice,AccountError(exception));SetLocalContent(more,"重试",null,null);more.Visibility=Visibility.Visible;}
            finally{loading=false;more.IsEnabled=true;}
        }
        more.Click+=async(_,_)=>await LoadAsync();
        ordersDialog=CommandDialog(null,"",Panel(Title("订单记录"),notice,new ScrollViewer{Content=rows,MaxHeight=360}),new Size(360,520),null);
        ordersDialog.Opened+=async(_,_)=>await LoadAsync();
        await ordersDialog.ShowAsync();
        return continueOrderId;
    }
}
