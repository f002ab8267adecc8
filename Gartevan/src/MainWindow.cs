/*
 * Window-level state for the main shell and the flows shown here. One flow refreshes the browser's
 * search template, letting only the newest refresh cache or apply its result. The others are
 * account flows: a page shown while an account deletion's outcome is unconfirmed, a two-step
 * deletion dialog, a VPN check before switching accounts, a switch warning for accounts with no
 * bound email, and logout. The dialogs take turns through operationsDialog, so a flow started
 * while one is open returns without showing anything. After each awaited dialog, the flows compare
 * the session generation and user id with values captured beforehand, and abandon the action if
 * they differ.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Data.Native;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Data.Services;
using Gartevan.Domain.Entities;
using Gartevan.Presentation;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Last template resolved by the current refresh, reused as the starting value of the next one;
    /// failures never overwrite it.
    /// </summary>
    private string? browserSearchTemplate;
    private bool refreshingSearch;
    private int accountEntryVersion;
    private bool accountEntryRequested;
    private Border? accountEntryCard;
    private Action<string>? refreshAccountEntry;
    private int operationsViewGeneration;
    /// <summary>
    /// The account or operations dialog currently shown, if any; each flow clears it only while it
    /// still refers to its own dialog.
    /// </summary>
    private ContentDialog? operationsDialog;
    /// <summary>
    /// Pairs the open deletion dialog with a callback that marks its state closed, so that leaving
    /// the page can close the dialog.
    /// </summary>
    private (ContentDialog Dialog, Action Invalidate)? operationsInvalidation;
    private ResourceDownloadQueue? backgroundDownloads;
    private DownloadHistoryStore? backgroundDownloadHistory;
    private HttpClient? backgroundDownloadClient;
    private bool backgroundDownloadClosePending;
    private BrowserAdBlockService? browserAdBlock;
    private CancellationTokenSource? browserRecordingCancellation;
    private WindowFullscreenLayout browserFullscreenLayout;
    private PictureWindowLayout pictureWindowLayout;
    private Button? pictureReturnButton;
    private CancellationTokenSource? browserSearchLifetime;
    private BusinessNotice localAccountNotice;
    private string? rawAccountNotice;
    private bool checkoutDialogOpen;
    private bool checkoutStarting;
    private int clientModalCount;
    private bool shellTextBound;
    private DesktopHotkeyStore? hotkeyStore;
    private DesktopHotkeyRegistrar? hotkeyRegistrar;
    private bool hotkeysReady;
    private bool hotkeysReadable;
    private bool hotkeysSaving;
    private bool hotkeysClosed;
    private string? hotkeyNotice;
    private long hotkeyGeneration;
    private BrowserView browser;
    private readonly string[] args;
    private ApiClient accountClient;
    private AccountRepository? account;
    private bool accountBusy;
    private bool sidebarAccountDialogOpen;
    private bool refreshingAccount;
    private bool refreshingPromotions;
    private bool promotionDialogOpen;
    private DateTimeOffset? backgroundSince;
    private string? trialNoticeUid;
    private string? memberExpiryNoticeKey;
    private Gartevan.Domain.Entities.UserProfile? deferredMemberExpiry;
    private bool trialDialogOpen;
    private readonly VpnController vpn;
    private bool closingAllowed;
    private TextBlock? vpnClock;
    private TextBlock? trialClock;
    private Button? vpnPower;
    private Button? vpnLine;
    private TextBlock? vpnStateLabel;
    private TextBlock? vpnPowerLabel;
    private TextBlock? vpnCaption;
    private TextBlock? vpnNetworkLabel;
    private TextBlock? vpnProtocolLabel;
    private Image? vpnPowerIcon;
    private ProgressRing? vpnProgress;
    private bool vpnActionPending;
    private bool vpnLinePending;
    private string? selectedPlanId;
    private IReadOnlyList<PaymentChannel>? paymentChannels;
    private string? paymentChannelsUid;
    private JsonElement? membershipCatalog;
    private DateTimeOffset membershipCatalogLoadedAt;
    private bool loadingMembershipCatalog;
    private JsonElement? nodeCatalog;
    private JsonElement? nodeAreas;
    private string? nodeCountry;
    private string? nodeCountryName;
    private string? nodeLoadError;
    private bool nodeLoading;
    private bool nodeSaving;
    private bool nodeHasSelection;
    private bool nodeAreasMode;
    private PinnedScope nodeSelection;
    private int nodeRequestRevision;
    private IStartupRegistration? desktopStartup;
    private NotificationAreaIcon? notificationArea;
    private bool desktopPreferencesReady;
    private bool desktopSaving;
    private bool explicitQuit;
    private string? desktopNotice;
    private CancellationTokenSource? speedtestCancellation;
    private bool usageForeground;
    private bool usageBusy;
    private string? usageUid;
    private string? usageVpnUid;
    private DateTimeOffset? usageVpnSince;
    private int usageVpnGeneration;
    private bool updateBusy;

    /// <summary>
    /// Win32 call returning the handle of the window in the foreground, which can be zero when no
    /// window has focus.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Win32 call returning the DPI the window is displayed at, where 96 corresponds to 100%
    /// scaling.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint window);

    /// <summary>
    /// Resolves the search template from local browser settings and the server's search-config
    /// endpoint, and pushes it to the browser only if this call is still the current refresh.
    /// </summary>
    private async Task RefreshBrowserSearchAsync()
    {
        if (!Root.IsLoaded)
        {
            return;
        }
        // All fields here are read and written without locks, so the method must run on the UI
        // thread.
        Debug.Assert(DispatcherQueue.HasThreadAccess);
        // Cancels any earlier refresh; only the most recent call, identified by reference to its
        // own token source, may store or apply its result.
        // The earlier source may already be disposed (see finally); cancelling it then has nothing left to stop.
        try { browserSearchRefresh?.Cancel(); } catch (ObjectDisposedException) { }
        var lifetime = new CancellationTokenSource();
        browserSearchRefresh = lifetime;
        var token = lifetime.Token;
        var template = browserSearchTemplate;
        // True when no template was cached yet; such a refresh is the one allowed to clear the
        // current-refresh field in finally.
        var ownsTemplate = template is null;
        try
        {
            // The server request receives this refresh's token, so a newer refresh aborts the
            // request instead of waiting for it.
            template = await SearchTemplateResolver.ResolveAsync(
                BrowserSettings.Load(), () => accountClient.GetAsync("/api/desktop/search-config", token), token);
            if (ReferenceEquals(browserSearchRefresh, lifetime) && !token.IsCancellationRequested)
            {
                browserSearchTemplate = template;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure falls back to the built-in template, which is still applied below
            // but not cached, so the next refresh asks the server again. An
            // OperationCanceledException not raised by this token is not caught and reaches the
            // caller.
            template = SearchTemplateResolver.BuiltIn;
        }
        // Cancelled by a newer refresh: nothing is cached or applied below.
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            if (ownsTemplate && ReferenceEquals(browserSearchRefresh, lifetime))
            {
                browserSearchRefresh = null;
            }
            // The source is disposed here, but it can still be referenced from
            // browserSearchRefresh afterwards; later reference checks compare identity only.
            lifetime.Dispose();
        }
        // The template reaches the browser's tabs only from the current refresh, so a stale
        // refresh never overrides a newer one.
        // A refresh that owned the template cleared the field itself in finally and is still the current one.
        if ((ReferenceEquals(browserSearchRefresh, lifetime) || ownsTemplate && browserSearchRefresh is null)
            && !token.IsCancellationRequested && browser is not null)
        {
            browser.SetSearchTemplate(template);
        }
    }
    /// <summary>
    /// Page shown while a deletion request has no confirmed result; its button reruns the
    /// confirmation, and its state is rebuilt from accountBusy and accountNotice.
    /// </summary>
    private UIElement PendingAccountDeletionPage()
    {
        var panel = new StackPanel
        {
            Spacing = 16,
            MaxWidth = 440,
            Margin = new Thickness(24),
        };
        panel.Children.Add(LocalText("正在确认账号删除结果", 24, "BydInk"));
        panel.Children.Add(LocalText(
            "上次请求未收到明确结果。确认期间不能登录、购买或连接 VPN。重新打开应用仍可继续确认；不会重复提交删除。",
            14, "BydSecondary"));
        if (accountNotice is not null)
        {
            panel.Children.Add(AccountNoticeText(14, "BydSecondary"));
        }
        var button = new Button { Content = accountBusy ? "正在确认…" : "继续确认" };
        button.IsEnabled = !accountBusy;
        SetLocalContent(button, accountBusy ? "正在确认…" : "继续确认");
        // Busy is set before navigating so the account page is shown in its confirming state; the
        // finally block clears it and navigates again, so the button comes back even when
        // confirmation throws.
        button.Click += async (_, _) =>
        {
            accountBusy = true;
            Navigate(ShellRoute.Account);
            try { await ConfirmAccountDeletionAsync(); }
            finally
            {
                accountBusy = false;
                Navigate(ShellRoute.Account);
            }
        };
        panel.Children.Add(button);
        return new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Asks the repository for the deletion outcome and turns it into a local account notice; with
    /// no repository it does nothing.
    /// </summary>
    private async Task ConfirmAccountDeletionAsync()
    {
        if (account is null)
        {
            return;
        }
        try
        {
            var result = await account.ConfirmPendingDeletionAsync();
            // Any result other than Deleted or Retained is treated as still unconfirmed.
            var text = result switch
            {
                AccountDeletionResult.Deleted => "账号已删除。会员时长已作废，试用记录保留。",
                AccountDeletionResult.Retained => "确认后账号仍然存在，删除未生效。请检查账号后重新操作。",
                _ => "删除结果尚未确认，请稍后再试。",
            };
            SetLocalAccountNotice(text);
        }
        catch (Exception exception)
        {
            // Errors are shown as a notice rather than rethrown, so the page's click handler only
            // ever sees a normal completion.
            SetLocalAccountNotice(AccountError(exception));
        }
    }
    /// <summary>
    /// Two-step deletion: a warning dialog, then a final dialog whose handlers live in a
    /// DeleteAccountDialog state object.
    /// </summary>
    private async Task ShowDeleteAccountDialogAsync()
    {
        var user = account?.Current;
        if (user is null || accountBusy)
        {
            return;
        }
        // Captured so that a logout or re-login during either dialog can be detected afterwards.
        var generation = account!.SessionGeneration;
        const string risk =
            "删除后全部设备将退出登录，剩余会员时长作废，无法恢复。试用记录会保留，删除账号不能重新获得试用。";
        var first = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 440,
            Padding = new Thickness(28),
        };
        first.Children.Add(LocalText("删除账号？", 22, "BydInk"));
        first.Children.Add(LocalText(risk, 14, "BydSecondary"));
        var firstDialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Content = first,
            PrimaryButtonText = "继续",
            CloseButtonText = "取消",
        };
        (Button Primary, Button Close) firstButtons = FinishDesignDialog(firstDialog, first, false, false);
        SetLocalContent(firstButtons.Primary, "继续");
        SetLocalContent(firstButtons.Close, "取消");
        operationsDialog = firstDialog;
        try
        {
            // Any non-primary choice cancels the deletion.
            if (!IsDesignPrimary(firstDialog, await ShowAccountDialogAsync(firstDialog)))
            {
                return;
            }
        }
        finally { operationsDialog = null; }
        // The first dialog awaited user input; if the user or session changed meanwhile, the
        // second step is not shown.
        if (account.Current?.Uid != user.Uid || account.SessionGeneration != generation)
        {
            return;
        }

        var second = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 440,
            Padding = new Thickness(28),
        };
        second.Children.Add(LocalText("最后确认删除账号", 22, "BydInk"));
        var notice = LocalText(risk + "\n当前 VPN 会先断开。", 14, "BydSecondary");
        second.Children.Add(notice);
        var agree = new CheckBox { Content = "我已了解以上后果，确认删除当前账号" };
        SetLocalContent(agree, "我已了解以上后果，确认删除当前账号");
        second.Children.Add(agree);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Content = second,
            PrimaryButtonText = "删除账号",
            CloseButtonText = "取消",
        };
        (Button Primary, Button Close) actions = FinishDesignDialog(dialog, second, false, true);
        SetLocalContent(actions.Close, "取消");
        // readyAt lies three seconds ahead in Stopwatch ticks; for example, with a Frequency of
        // 10,000,000 it is the current timestamp plus 30,000,000.
        var state = new DeleteAccountDialog
        {
            window = this,
            dialog = dialog,
            agree = agree,
            notice = notice,
            actions = actions,
            generation = generation,
            readyAt = Stopwatch.GetTimestamp() + 3L * Stopwatch.Frequency,
            open = true,
        };
        // Ticks five times a second so the state object can re-evaluate the dialog, including the
        // readyAt delay and the open flag.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += state.RefreshTimer_Tick;
        timer.Start();
        agree.Checked += state.Agree_Checked;
        agree.Unchecked += state.Agree_Unchecked;
        // Sets the initial enabled and text state before the dialog first appears.
        state.Refresh();
        actions.Close.Click += state.CancelDelete_Click;
        dialog.Closing += state.DeleteDialog_Closing;
        actions.Primary.Click += state.DeleteAccount;
        // Leaving the page closes the dialog through the watchdog tick, unless a request is in flight.
        operationsInvalidation = (dialog, () => state.open = false);
        operationsDialog = dialog;
        try { await ShowAccountDialogAsync(dialog); }
        finally
        {
            // Marked closed before the timer stops, so a tick already queued sees a finished
            // dialog.
            state.open = false;
            timer.Stop();
            // Cleared only if it still belongs to this dialog, because another flow may have
            // replaced it.
            if (operationsInvalidation?.Dialog == dialog) operationsInvalidation = null;
            if (ReferenceEquals(operationsDialog, dialog))
            {
                operationsDialog = null;
            }
        }
        // Navigating again rebuilds the account page, so it reflects whatever the deletion did.
        Navigate(ShellRoute.Account);
    }
    /// <summary>
    /// Ensures the VPN is idle, disconnected and in a confirmed state before the account changes;
    /// otherwise it throws an AccountSwitchUnavailableException with a message for the user.
    /// </summary>
    private async Task PrepareAccountSwitchAsync()
    {
        (bool Busy, bool Connected, bool StatusConfirmed) Status(VpnController probe) =>
            (probe.Busy, probe.Connected, probe.StatusConfirmed);
        Func<Task> disconnect = vpn.DisconnectAsync;
        if (Status(vpn).Busy)
        {
            throw new AccountSwitchUnavailableException("VPN 正在操作，请稍后再切换账号。");
        }
        // A connection, or a status not yet confirmed, both lead to a disconnect, which is
        // expected to settle the state.
        if (Status(vpn).Connected || !Status(vpn).StatusConfirmed)
        {
            await disconnect();
        }
        var status = Status(vpn);
        // Disconnect runs at most once; if the state is still busy, connected or unconfirmed
        // afterwards, the switch is refused and the caller must retry.
        if (status.Busy || status.Connected || !status.StatusConfirmed)
        {
            throw new AccountSwitchUnavailableException("VPN 断开尚未确认，请重试后再切换账号。");
        }
    }
    /// <summary>
    /// Warns that an account with no bound email may be lost after switching; returns true only
    /// when the user chooses to continue.
    /// </summary>
    private async Task<bool> ConfirmAccountSwitchAsync(Gartevan.Domain.Entities.UserProfile original)
    {
        // Any other open dialog (operations, trial, promotion or checkout) makes this return false
        // without asking.
        if (operationsDialog is not null || trialDialogOpen || promotionDialogOpen || checkoutDialogOpen)
        {
            return false;
        }
        var panel = new StackPanel { MaxWidth = 360, Spacing = 14, Padding = new Thickness(28) };
        panel.Children.Add(LocalText("登录已有账号？", 22, "BydInk"));
        panel.Children.Add(LocalTemplate(
            "当前 BYD ID：{id} 尚未绑定邮箱。登录其他账号后，当前账号的会员、订单和数据不会转入该账号。当前未绑定账号之后可能无法找回。建议先绑定邮箱保存当前账号。",
            "id", original.DisplayId ?? original.Uid, 14, "BydSecondary"));
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "登录已有账号？",
            Content = panel,
            PrimaryButtonText = "继续登录",
            CloseButtonText = "返回，先绑定当前账号",
        };
        (Button Primary, Button Close) buttons = FinishDesignDialog(dialog, panel, false, false);
        SetLocalContent(buttons.Primary, "继续登录");
        SetLocalContent(buttons.Close, "返回，先绑定当前账号");
        operationsDialog = dialog;
        try
        {
            return await ShowAccountDialogAsync(dialog) is { } choice && IsDesignPrimary(dialog, choice);
        }
        finally
        {
            if (ReferenceEquals(operationsDialog, dialog))
            {
                operationsDialog = null;
            }
        }
    }

    /// <summary>
    /// Logout request. For an account with no bound email it offers email binding instead of
    /// logging out.
    /// </summary>
    private async Task RequestAccountLogoutAsync()
    {
        var profile = account?.Current;
        // Silently ignored while another account, update or dialog action is running.
        if (profile is null || accountBusy || updateBusy || operationsDialog is not null || sidebarAccountDialogOpen)
        {
            return;
        }
        // The repository reference is kept so that a replaced repository, and not just a changed
        // session, cancels the action.
        var repository = account!;
        var generation = repository.SessionGeneration;
        var unbound = !profile.EmailBound;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = unbound ? "请先绑定邮箱" : "退出登录？",
            Content = unbound
                ? "当前本机账号尚未绑定邮箱，退出后可能无法找回账号和会员。可以继续使用当前账号，无需填写邮箱；如需退出，请先绑定邮箱。"
                : "退出后会断开本机 VPN。",
            PrimaryButtonText = unbound ? "去绑定邮箱" : "退出登录",
            CloseButtonText = unbound ? "继续使用当前账号" : "取消",
        };
        SetLocalDialogTitle(dialog, unbound ? "请先绑定邮箱" : "退出登录？");
        SetLocalContent(dialog, unbound
            ? "当前本机账号尚未绑定邮箱，退出后可能无法找回账号和会员。可以继续使用当前账号，无需填写邮箱；如需退出，请先绑定邮箱。"
            : "退出后会断开本机 VPN。");
        SetLocalDialogPrimary(dialog, unbound ? "去绑定邮箱" : "退出登录");
        SetLocalDialogClose(dialog, unbound ? "继续使用当前账号" : "取消");
        operationsDialog = dialog;
        ContentDialogResult result;
        try { result = await ShowAccountDialogAsync(dialog); }
        finally
        {
            if (ReferenceEquals(operationsDialog, dialog))
            {
                operationsDialog = null;
            }
        }
        // Anything but the primary choice, or any change of repository, session generation or user
        // during the dialog, abandons the request.
        if (result != ContentDialogResult.Primary || !ReferenceEquals(account, repository)
            || repository.SessionGeneration != generation || repository.Current?.Uid != profile.Uid)
        {
            return;
        }
        if (unbound)
        {
            // For accounts with no bound email, the primary button leads to binding only; logout
            // never happens from this path.
            await ShowBindEmailDialog();
            return;
        }
        await AccountAction(async () =>
        {
            // The VPN is disconnected before logout, and only when currently connected.
            if (vpn.Connected)
            {
                await vpn.DisconnectAsync();
            }
            await repository.LogoutAsync();
        }, false);
    }
}
