/*
 * Builds the account area of the main window and runs the account operations behind it.
 * AccountPage picks between a pending-deletion page, a centred sign-in card and an overview with a
 * profile banner, stats, tiles, an upgrade promotion and sign-in and sign-out buttons. It reads
 * shared fields such as account, accountBusy, accountEntryRequested and accountNotice.
 * ShowBindEmailDialog runs a modal flow that loads the verification rules, optionally sends a code
 * and submits the binding, and after each await it checks that the same repository, client and
 * session generation are still current. AccountAction wraps operations in the accountBusy flag,
 * turns exceptions into user messages through AccountError or LocalAccountError, and redraws the
 * account route; InitializeAccountAsync installs the repository at startup.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
	    private UIElement AccountPage(UserProfile? preview = null)
    {
	    // Pending deletion is checked before preview is considered, so a preview profile is never
	    // drawn while a deletion awaits confirmation.
	    if (account?.HasPendingDeletion == true) return PendingAccountDeletionPage();
	    var user = preview ?? account?.Current;
	    // The sign-in card appears when there is no profile, or when the user asked to enter
	    // another account and no preview was passed; a preview always skips the
	    // accountEntryRequested flag.
	    if (user is null || (preview is null && accountEntryRequested))
		    {
			    var loginCard = AccountEntryCard(user);
			    loginCard.Name = "AccountLoginCard";
			    loginCard.Width = 440;
			    loginCard.Margin = new(16, 24, 16, 24);
			    loginCard.HorizontalAlignment = HorizontalAlignment.Center;
			    loginCard.VerticalAlignment = VerticalAlignment.Center;
			    var loginArea = new Grid();
			    loginArea.Children.Add(loginCard);
			    var loginScroll = new ScrollViewer { Content = loginArea, HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
			    // The grid's minimum height follows the viewport so the centred card stays
			    // vertically centred, and the width is clamped: a 300-wide viewport gives 268, and
			    // a 20-wide one gives 0 rather than a negative width.
			    loginScroll.SizeChanged += (_, _) =>
			    {
				    loginArea.MinHeight = loginScroll.ActualHeight;
				    loginCard.Width = Math.Min(440, Math.Max(0, loginScroll.ActualWidth - 32));
			    };
			    return loginScroll;
			}
		    var page = new StackPanel { Name = "AccountOverview", Spacing = 16 };
	    var banner = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
		    banner.GradientStops.Add(new() { Color = Color.FromArgb(255, 122, 220, 255), Offset = 0 });
		    banner.GradientStops.Add(new() { Color = Color.FromArgb(255, 62, 143, 255), Offset = .55 });
		    banner.GradientStops.Add(new() { Color = Color.FromArgb(255, 106, 123, 255), Offset = 1 });
		    var hero = new Grid { ColumnSpacing = 18 };
		    hero.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		    hero.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		    hero.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		    hero.Children.Add(new Border
		    {
			    Width = 72, Height = 72, CornerRadius = new(36), BorderThickness = new(2),
			    BorderBrush = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
			    Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
			    Child = new Image { Source = new SvgImageSource(new("ms-appx:///Resources/Icons/ProfileUser.svg")), Width = 36, Height = 38 }
		    });
		    var meta = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		    // Without an email the status wording goes through a separate dictionary passed to
		    // LocalTemplateParts; in both branches the ID falls back to Uid when DisplayId is
		    // null.
		    var emailMeta = user.Email is null
			    ? LocalTemplateParts("PRIRALOR ID：{id} · {email_status}", new Dictionary<string, string> { ["id"] = user.DisplayId ?? user.Uid }, new Dictionary<string, string> { ["email_status"] = "尚未绑定邮箱" }, 12, "PriralorInk")
			    : LocalTemplate("PRIRALOR ID：{id} · {email}", new Dictionary<string, string> { ["id"] = user.DisplayId ?? user.Uid, ["email"] = user.Email }, 12, "PriralorInk");
		    // The third line shows the tier name for members, the trial wording only when
		    // Trial.Status is exactly "active", and the free-user wording otherwise; all three
		    // lines are forced to white to sit on the gradient.
		    foreach (var itemText in new[] { LocalTemplate("用户 {id}", "id", user.DisplayId ?? user.Uid, 24, "PriralorInk"), emailMeta,
			    LocalText(user.Subscription.IsMember ? TierValues.DisplayName(user.Subscription.Tier) : user.Trial.Status == "active" ? "免费试用中" : "免费用户", 12, "PriralorInk") })
		    {
			    itemText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White); meta.Children.Add(itemText);
		    }
		    Grid.SetColumn(meta, 1); hero.Children.Add(meta);
		    var entry = new Button
		    {
		    Name = "ProfileEmailEntry",
		    Content = user.EmailBound ? "已绑定邮箱" : "绑定邮箱",
		    IsEnabled = !accountBusy, VerticalAlignment = VerticalAlignment.Center,
		    CornerRadius = new(18), Padding = new(14, 8, 14, 8),
		    Background = Brush("PriralorSurface"), Foreground = Brush("PriralorPrimary"),
		    };
		    SetLocalContent(entry, user.EmailBound ? "已绑定邮箱" : "绑定邮箱");
		    SetLocalToolTip(entry, user.EmailBound ? "查看账号与安全" : "绑定当前账号的邮箱，换设备可找回");
		    // The handler captures user as it was when the page was built, so the branch follows
		    // EmailBound at render time; ShowBindEmailDialog re-checks the current profile and
		    // returns early if it is already bound.
		    entry.Click += async (_, _) =>
		    {
			    if (user.EmailBound) await ShowAccountSecurityDialog();
			    else await ShowBindEmailDialog();
		    };
		    Grid.SetColumn(entry, 2); hero.Children.Add(entry);
		    page.Children.Add(new Border { Child = hero, Background = banner, CornerRadius = new(24), Padding = new(24) });
	    if (!user.EmailBound) page.Children.Add(LocalText("本机账号已登录，无需填写邮箱即可使用。绑定邮箱为可选操作，可用于换设备后找回当前账号和会员。", 14, "PriralorSecondary"));
	    var stats = new Grid { ColumnSpacing = 12 };
	    // The first three values are shown as dashes; the fourth entry's Value string is not
	    // displayed, because the loop renders index 3 through LocalTemplate instead.
	    var statItems = new (string Value, string Label)[]
	    {
		    ("—", "累计安全连接"), ("—", "加密流量"), ("—", "拦截广告与追踪"),
		    (user.Subscription.DeviceLimit + " 台", "同时登录上限"),
	    };
	    for (var i = 0; i < statItems.Length; i++)
	    {
		    stats.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		    var stat = new StackPanel { Spacing = 4 };
		    // The device limit is formatted with the invariant culture, so a limit of 5 becomes
		    // "5" whatever the current locale.
		    stat.Children.Add(i != 3
			    ? Text(statItems[i].Value, 19, "PriralorInk")
			    : LocalTemplate("{count} 台", "count", user.Subscription.DeviceLimit.ToString(CultureInfo.InvariantCulture), 19, "PriralorInk"));
		    stat.Children.Add(LocalText(statItems[i].Label, 12, "PriralorSecondary"));
		    var statCard = Card(stat, 16);
		    Grid.SetColumn(statCard, i);
		    stats.Children.Add(statCard);
	    }
	    page.Children.Add(stats);
	    var tiles = new Grid { Name = "AccountTiles", ColumnSpacing = 12, RowSpacing = 12 };
	    // The usable width is the root width minus the sidebar width; for example 1100 − 280 = 820
	    // is below 850 and gives 2 tile columns, while 1200 − 280 = 920 gives 3.
	    RebuildAccountTiles(tiles, Root.ActualWidth - SidebarColumn.Width.Value < 850 ? 2 : 3);
	    page.Children.Add(tiles);
	    var upgrade = new StackPanel { Spacing = 8 };
	    var upgradeTitle = LocalText("升级铂金会员，解锁回国专线与固定服务器", 16, "PriralorInk");
	    upgradeTitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 231, 204, 148));
	    upgrade.Children.Add(upgradeTitle);
	    var upgradeAction = new Button { Content = "立即升级", Background = new SolidColorBrush(Color.FromArgb(255, 231, 204, 148)), CornerRadius = new(14), Height = 42 };
	    SetLocalContent(upgradeAction, "立即升级");
	    // Navigation comes first, so any trial-ended prompt appears over the membership page.
	    upgradeAction.Click += async (_, _) => { Navigate(ShellRoute.Membership); await ShowTrialEndedIfNeeded(); };
	    upgrade.Children.Add(upgradeAction);
	    page.Children.Add(new Border { Child = upgrade, Background = Brush("PriralorPromoInk"), Padding = new(20), CornerRadius = new(20) });
	    if (accountNotice is not null) page.Children.Add(AccountNoticeText(14, "PriralorSecondary"));
		    // Setting accountEntryRequested before navigating makes the next AccountPage call
		    // return the sign-in card instead of this overview; like the other actions, it is
		    // disabled while accountBusy is set.
		    var login = LocalBusinessButton("登录其他账号", () => { accountEntryRequested = true; Navigate(ShellRoute.Account); }, false); login.HorizontalAlignment = HorizontalAlignment.Center; login.IsEnabled = !accountBusy;
            page.Children.Add(login);
			    var logout = new Button { Content = "退出登录", HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 90, 95)), IsEnabled = !accountBusy, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new(0) };
			    SetLocalContent(logout, "退出登录");
			    logout.Click += async (_, _) => await RequestAccountLogoutAsync();
				page.Children.Add(logout);
				return new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }
    /// <summary>
    /// Returns at once when there is no user, the email is already bound, an account action is
    /// running, or another operations dialog is open. The generation and repository are captured as
    /// a snapshot, and bindingLifetime is cancelled on close or success and disposed in the outer
    /// finally.
    /// </summary>
    private async Task ShowBindEmailDialog()
    {
	    var user = account?.Current;
	    if (user is null || user.EmailBound || accountBusy || operationsDialog is not null) return;
	    // Later checks compare against these captured values, so results that arrive after a
	    // sign-out, an account switch or a new session are dropped instead of touching the dialog
	    // or the page.
	    var generation = account!.SessionGeneration;
	    var bindingAccount = account;
	    var bindingLifetime = new CancellationTokenSource();
	    try
	    {
		    var email = new TextBox { Header = "邮箱", MaxLength = 254, PlaceholderText = "输入用于找回账号的邮箱" };
		    var code = new TextBox { Header = "邮箱验证码", MaxLength = 6 };
		    var password = new PasswordBox { Header = "设置登录密码", MaxLength = 128 };
		    var notice = LocalText("绑定当前账号后，可在其他设备用邮箱找回会员。密码须为 8–64 位，包含字母和数字。", 14, "PriralorSecondary");
		    SetLocalHeader(email, "邮箱");
		    SetLocalPlaceholder(email, "输入用于找回账号的邮箱");
		    SetLocalHeader(code, "邮箱验证码");
		    SetLocalHeader(password, "设置登录密码");
		    var send = new Button { Content = "发送验证码" };
		    SetLocalContent(send, "发送验证码");
		    var body = new StackPanel { Spacing = 12, MaxWidth = 400, Padding = new(28) };
		    body.Children.Add(LocalText("绑定邮箱", 22, "PriralorInk"));
		    foreach (var itemText in new UIElement[] { notice, email, send, code, password }) body.Children.Add(itemText);
		    var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "绑定邮箱", Content = body, PrimaryButtonText = "绑定邮箱", CloseButtonText = "取消" };
		    SetLocalDialogTitle(dialog, "绑定邮箱");
		    (Button Primary, Button Close) actions = FinishDesignDialog(dialog, body, false, true);
		    SetLocalContent(actions.Primary, "绑定邮箱"); SetLocalContent(actions.Close, "取消");
		    // busy is shared by SetDialogState, GuardClosing and the send handler, so a close
		    // request during a call is refused and a second click is ignored.
		    var busy = false; var settingsLoaded = false;
		    // codeRequired starts as true, so the code field and send button begin visible. The
		    // retry button appears after a failed load.
		    var codeRequired = true; var closed = false; var retrySettings = new Button { Content = "重新加载验证规则", Visibility = Visibility.Collapsed };
		    // Index 2 places the retry button after the title and the notice, and before the email
		    // box.
		    SetLocalContent(retrySettings, "重新加载验证规则"); body.Children.Insert(2, retrySettings);
		    send.Visibility = code.Visibility = Visibility.Collapsed;
		    void SetDialogState(bool working)
		    {
			    // Send and bind stay disabled until the verification settings have loaded, since without
			    // them it is unknown whether a code must be sent.
			    // Confirm and send stay disabled until the verification rules have loaded, so a
			    // bind can never be submitted against unknown rules.
			    busy = working; actions.Primary.IsEnabled = !working && settingsLoaded;
			    actions.Close.Content = working ? "完成当前操作后关闭" : "取消";
			    send.IsEnabled = !working && settingsLoaded; retrySettings.IsEnabled = !working;
			    // This rule shows retry only when the rules are unloaded and no code is currently
			    // required; on a failed load, RefreshSettings makes it visible directly after
			    // calling this method.
			    retrySettings.Visibility = settingsLoaded || codeRequired ? Visibility.Collapsed : Visibility.Visible;
			    send.Visibility = code.Visibility = codeRequired ? Visibility.Visible : Visibility.Collapsed;
		    }
		    SetDialogState(false);
		    async Task RefreshSettings()
		    {
			    // Clearing settingsLoaded first disables send and bind for the whole fetch,
			    // including on a retry after an earlier success.
			    settingsLoaded = false; SetDialogState(false); notice.Text = "正在读取验证规则与安全验证...";
			    bool requiresEmailCode;
			    try { requiresEmailCode = await bindingAccount.EmailBindCodeRequiredAsync(generation, bindingLifetime.Token); }
			    catch (Exception ex)
			    {
				    // A failure is reported only if the client, repository and generation still
				    // match and the dialog has not been closed; otherwise it is dropped without a
				    // message.
				    if (!ReferenceEquals(bindingAccount.Client, client) || !ReferenceEquals(bindingAccount, account) || bindingAccount.SessionGeneration != generation || bindingLifetime.IsCancellationRequested) return;
				    notice.Text = AccountError(ex); SetDialogState(false); retrySettings.Visibility = Visibility.Visible; return;
			    }
			    // On success it also checks that the current Uid still matches the user captured
			    // when the dialog opened, so the rule is never applied to a different account.
			    if (!ReferenceEquals(bindingAccount.Client, client) || !ReferenceEquals(bindingAccount, account) || bindingAccount.Current?.Uid != user.Uid || bindingAccount.SessionGeneration != generation || bindingLifetime.IsCancellationRequested) return;
			    settingsLoaded = true; codeRequired = requiresEmailCode;
			    notice.Text = requiresEmailCode ? "绑定当前账号后，可在其他设备用邮箱找回会员。密码至少 8 位且必须包含字母和数字。" : "当前邮箱无需邮箱验证码，填写邮箱和密码即可绑定。";
			    SetDialogState(false);
		    }
		    void GuardClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
		    {
			    // While a send or bind call is in flight, closing is refused as well.
			    if (args.Result == ContentDialogResult.Primary || busy)
				    args.Cancel = true;
		    }
		    async Task SubmitAsync()
		    {
			    if (user.EmailBound || busy || client is null || account != bindingAccount || bindingAccount.SessionGeneration != generation || bindingLifetime.IsCancellationRequested) return;
			    SetDialogState(true);
			    // The email and code are trimmed but the password is passed as typed; the code is
			    // sent only when the loaded rules require one, and null is sent otherwise.
			    try { await bindingAccount.BindEmailAsync(email.Text.Trim(), password.Password, codeRequired ? code.Text.Trim() : null, generation, bindingLifetime.Token); }
			    catch (Exception ex)
			    {
				    // The error message is shown only while the same repository and generation are
				    // current and the dialog is still open.
				    if (ReferenceEquals(account, bindingAccount) && bindingAccount.SessionGeneration == generation && !bindingLifetime.IsCancellationRequested)
				    { notice.Text = AccountError(ex); SetDialogState(false); }
				    return;
			    }
			    var newProfile = bindingAccount.Current;
			    if (newProfile is null || !ReferenceEquals(account, bindingAccount) || bindingLifetime.IsCancellationRequested) return;
			    // The notice is stored rather than shown here; it appears on the overview that
			    // Navigate rebuilds below.
			    accountNotice = newProfile.IdConflict ? "邮箱已绑定；该邮箱原有账号仍有会员，请在账号与安全处理合并" : "正在加载邮箱绑定状态";
			    closed = true;
			    // busy is still true at this point, so without unhooking, GuardClosing would
			    // refuse the Hide below; cancelling bindingLifetime first makes any pending
			    // settings load drop its result.
			    dialog.Closing -= GuardClosing;
			    bindingLifetime.Cancel();
			    dialog.Hide();
			    Navigate(ShellRoute.Account);
			    await ShowTrialEndedIfNeeded();
		    }
		    // The rules are fetched each time the dialog opens, which also enables or disables the
		    // send button and the code field.
		    dialog.Opened += async (_, _) => await RefreshSettings();
		    actions.Close.Click += (_, _) => { closed = true; dialog.Closing -= GuardClosing; bindingLifetime.Cancel(); dialog.Hide(); };
		    dialog.Closing += GuardClosing;
		    send.Click += async (_, _) =>
			    {
			    // Clicks are ignored until the rules have loaded and say a code is required.
			    if (busy || !settingsLoaded || !codeRequired) return;
			    SetDialogState(true);
			    try { await bindingAccount.SendBindEmailCodeAsync(email.Text.Trim(), generation, bindingLifetime.Token); notice.Text = "验证码已发送，请查收邮箱"; }
			    catch (Exception ex) { ShowError(ex); }
				    finally { SetDialogState(false); }
			    };
		    // A late failure is dropped once the dialog no longer applies, as in RefreshSettings.
		    void ShowError(Exception ex)
		    {
			    if (ReferenceEquals(account, bindingAccount) && bindingAccount.SessionGeneration == generation && !bindingLifetime.IsCancellationRequested) notice.Text = AccountError(ex);
		    }
		    // Exceptions from a retry are swallowed; RefreshSettings already reports failures in
		    // the notice.
		    retrySettings.Click += async (_, _) => { try { await RefreshSettings(); } catch { } };
		    actions.Primary.Click += async (_, _) => await SubmitAsync();
	    // While this is set, a second bind dialog is refused by the early check; the finally
	    // clears the typed password and releases the slot only if it still holds this dialog.
	    operationsDialog = dialog;
	    try { await ShowAccountDialogAsync(dialog); }
		    finally { password.Password = ""; if (ReferenceEquals(operationsDialog, dialog)) operationsDialog = null; }
	    }
	    finally { bindingLifetime?.Dispose(); }
    }
    private async Task ShowAccountInfo(string title, string content)
    {
	    var body = Text("", 14, "PriralorInk");
	    // When the content is the current accountNotice and a local notice exists,
	    // PresentAccountNotice fills the body; any other text is set through SetLocalText.
	    if (localAccountNotice is not null && content == accountNotice)
		    PresentAccountNotice(body);
	    else
		    SetLocalText(body, content);
	    var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = body, CloseButtonText = "关闭" };
	    SetLocalDialogTitle(dialog, title); SetLocalDialogClose(dialog, "关闭");
	    await ShowAccountDialogAsync(dialog);
    }
    /// <summary>
    /// The arms are tried from the top, so AccountDeletionPendingException wins over any later
    /// match, and ArgumentException subtypes such as ArgumentNullException land in the input-check
    /// message unless an earlier arm matches.
    /// </summary>
    private static string AccountError(Exception error) => error switch
    {
	    AccountDeletionPendingException => "账号删除结果仍在确认中，请在个人中心继续确认。",
	    ApiException apiError => apiError.UserMessage,
	    CryptographicException or InvalidDataException or JsonException => "账号数据暂时无法读取，请恢复系统账户访问后重试。",
	    ArgumentException => "请检查邮箱、密码和验证码是否填写正确。",
	    _ => "暂时无法完成操作，请检查网络后重试。",
    };
    private static string LocalAccountError(Exception error) =>
	    error is ArgumentException ? "本机账号暂时无法登录，请检查本机账号数据后重试。无需填写邮箱。" : AccountError(error);
    private async Task AccountAction(Func<Task> action, bool localLogin = false)
    {
	    // A second action, or one started during an update, returns silently instead of queuing.
	    if (accountBusy || updateBusy) return;
	    // Clearing the notice and navigating before the await redraws the page with its buttons
	    // disabled while the action runs.
	    accountBusy = true; accountNotice = null; Navigate(ShellRoute.Account);
	    try { await action(); await ShowTrialEndedIfNeeded(); }
	    catch (Exception ex)
	    {
		    var message = localLogin ? LocalAccountError(ex) : AccountError(ex);
		    // The message is stored as the account notice before the dialog shows, so the redrawn
		    // page still shows it after the dialog closes.
		    SetLocalAccountNotice(message); await ShowAccountInfo("操作未完成", message);
	    }
	    finally { accountBusy = false; UpdateSidebarAccountActions(); if (state.Route == ShellRoute.Account) Navigate(ShellRoute.Account); }
    }
    private async Task InitializeAccountAsync(ApiClient startupClient, DeviceIdentity identity, ISecureStore secure, Func<MachineFingerprint> readFingerprint)
    {
	    var startupAccount = new AccountRepository(startupClient, identity, secure);
	    // Both fields stay null during startup, so code that runs meanwhile sees no account;
	    // readFingerprint is called once, before StartupAsync starts.
	    account = null; accountClient = null;
	    try { await startupAccount.StartupAsync(readFingerprint()); }
	    finally { accountClient = startupClient; account = startupAccount; }
    }
}
