/*
 * Builds parts of the main window: payment detail popups, dispatch of global desktop hotkeys, the
 * hotkey settings page with its per-action rows and chord recorder, the invite dialog, and state
 * for account binding. Each helper class holds a reference back to the owning window plus
 * snapshots of generation counters or a readiness callback. These are re-checked before acting and
 * again after every await, so a callback from a closed page, replaced browser or changed account
 * session does nothing. Settings rows and the page share one save path in
 * DesktopHotkeySettingsPage.SaveAsync, which maps save errors to notices and re-renders the page.
 * The invite session closes itself when a timer finds it no longer ready.
 */
using System.Globalization;
using Gartevan.Data.Native;
using Gartevan.Data.Network;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using WinRT.Interop;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the USDT receiving address and amount, with a copy button for each.
    /// </summary>
    private async void ShowUsdtPaymentDetails(UsdtPayment usdt)
    {
        await OpenDetailPopupAsync("采购详情", "USDT 充值详情", [("收款地址", usdt.Address), ("金额", usdt.AmountText)], [new("复制地址", (_, _) => CopyText(usdt.Address)), new("复制金额", (_, _) => CopyText(usdt.AmountText))]);
    }

    private async void ShowWebPaymentDetails(WebPayment web)
    {
        var authorization = string.IsNullOrEmpty(web.Authorization) ? "" : "已签发的同一窗口授权";
        // When an authorization is present, the displayed address goes through RedactedLocation,
        // but the copy button still copies the full URI.
        await OpenDetailPopupAsync("采购详情", "线上充值", [("地址", authorization.Length == 0 ? web.Url.AbsoluteUri : WindowsPaymentBrowserPolicy.RedactedLocation(web.Url)), ("授权", authorization)], [new("复制地址", (_, _) => CopyText(web.Url.AbsoluteUri))]);
    }

    private async void ShowShortfallDetails(string shortfall) => await OpenDetailPopupAsync("采购详情", "补足剩余 95%", [("金额", shortfall), ("处理方式", "完成线上或 USDT 充值后，自动计算剩余 95% 并生成 AA。")], [new("复制金额", (_, _) => CopyText(shortfall))]);

    /// <summary>
    /// Captures window, view and browser state at the moment a hotkey fires, so that Run can tell
    /// whether that state has changed before acting.
    /// </summary>
    private sealed class DesktopHotkeyInvocation
    {
        public MainWindow owner = null!;
        public long generation;
        public int viewGeneration;
        public BrowserView? sourceBrowser;
        public long browserGeneration;
        public DesktopHotkeyAction action;

        internal async void Run()
        {
            // Any change to the hotkey generation, the operations view, the browser instance or
            // its owned-modal generation drops the invocation silently. So does closed or saving
            // hotkeys, an open hotkey modal or hotkeys being disabled.
            if (generation != owner.hotkeyGeneration
                || viewGeneration != owner.operationsViewGeneration
                || !ReferenceEquals(sourceBrowser, owner.browser)
                || browserGeneration != (owner.browser?.OwnedModalGeneration ?? 0)
                || owner.hotkeysClosed
                || owner.hotkeysSaving
                || owner.HotkeyModalOpen
                || !owner.hotkeyPreferences.Enabled)
                return;
            try
            {
                // The window is hidden only if it is visible, not minimized and the tray icon is
                // installed; otherwise it is restored, so it is never hidden with no tray icon to
                // bring it back.
                if (action == DesktopHotkeyAction.ToggleWindow)
                {
                    if (owner.AppWindow.IsVisible
                        && owner.AppWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Minimized }
                        && (owner.notificationArea?.Installed ?? false))
                    {
                        // Video picture-in-picture is left before hiding the window.
                        owner.browser?.ExitVideoPictureInPicture(false);
                        owner.AppWindow.Hide();
                    }
                    else
                    {
                        owner.RestoreFromTray();
                    }
                    return;
                }
                // Every other action first brings the window back, so its result is visible.
                owner.RestoreFromTray();
                switch (action)
                {
                    case DesktopHotkeyAction.ToggleConnection:
                        await owner.ToggleDesktopConnectionAsync();
                        break;
                    case DesktopHotkeyAction.AutoFastest:
                        // Auto-fastest is ignored while the VPN is busy or a node or account save
                        // is running.
                        if (owner.vpn.Busy || owner.nodeSaving || owner.accountBusy)
                            return;
                        // With no signed-in account, the account page is shown instead of changing
                        // the node.
                        if (owner.account?.Current is null)
                        {
                            owner.Navigate(ShellRoute.Account);
                            return;
                        }
                        // A null selection with nodeHasSelection set stands for the automatic
                        // choice, which is then saved like any other selection.
                        owner.nodeSelection = null;
                        owner.nodeHasSelection = true;
                        owner.nodeSelectionName = "自动极速";
                        owner.nodeSelectionCaption = new(owner.nodeSelectionName, null, null);
                        await owner.SaveNodeSelectionAsync();
                        break;
                    case DesktopHotkeyAction.OpenSearch:
                        owner.Navigate(ShellRoute.Browser);
                        if (owner.browser is not null) await owner.browser.OpenSearchAsync();
                        break;
                    case DesktopHotkeyAction.NewPrivateTab:
                        owner.Navigate(ShellRoute.Browser);
                        owner.browser?.OpenPrivateTab();
                        break;
                    case DesktopHotkeyAction.Speedtest:
                        owner.Navigate(ShellRoute.Speedtest);
                        break;
                }
            }
            catch (Exception)
            {
                // Failures are not rethrown; unless hotkeys are shutting down, a retry notice is
                // set and the window is restored to show it.
                if (!owner.hotkeysClosed)
                {
                    owner.desktopNotice = "操作未完成，请重试。";
                    owner.RestoreFromTray();
                }
            }
        }
    }

    /// <summary>
    /// Wires the settings page controls; pageCurrent reports whether this page instance is still
    /// the one displayed.
    /// </summary>
    private sealed class DesktopHotkeySettingsPage
    {
        public MainWindow owner = null!;
        public Func<bool> pageCurrent = null!;
        public ToggleSwitch enabled = null!;
        public Action<string> notice = null!;
        public Action render = null!;
        public Button reset = null!;

        /// <summary>
        /// Checked before and after each await, because a confirmation dialog or a save can outlast
        /// the page.
        /// </summary>
        internal bool Ready() => !owner.hotkeysClosed && pageCurrent();

        internal async void EnabledToggled(object sender, RoutedEventArgs args)
        {
            if (!Ready() || owner.hotkeysSaving)
                return;
            // Only turning hotkeys off asks for confirmation. If the user cancels or the page goes
            // away, the switch is put back to the stored value, but only while the page is still
            // ready.
            if (!enabled.IsOn && !await owner.L("启用全局快捷键", "关闭后所有快捷键会停止工作，VPN 连接不会中断。", "取消", "关闭") || !Ready())
            {
                if (Ready()) { enabled.IsOn = owner.hotkeyPreferences.Enabled; notice("未保存设置"); }
                return;
            }
            // Disabled so the switch cannot be toggled again while this save runs.
            enabled.IsEnabled = false;
            await SaveAsync(() => owner.hotkeyPreferences.WithEnabled(enabled.IsOn), "设置已保存");
        }

        internal async void ResetClick(object sender, RoutedEventArgs args)
        {
            // Readiness is checked both before and after the confirmation dialog, since the page
            // may close while it is open.
            if (!Ready() || owner.hotkeysSaving || !await owner.L("恢复默认快捷键", "恢复默认会关闭全局快捷键，并还原窗口和 VPN 的预设组合。", "取消", "恢复") || !Ready())
                return;
            reset.IsEnabled = false;
            await SaveAsync(() => DesktopHotkeyPreferences.Default, "已恢复默认");
        }

        /// <summary>
        /// The preferences are built inside the try, so an ArgumentException from WithEnabled or
        /// WithBinding is reported like a save error. A conflict means the chord is taken
        /// elsewhere; an ArgumentException means a duplicate chord. The page re-renders after
        /// success or failure.
        /// </summary>
        internal async Task SaveAsync(Func<DesktopHotkeyPreferences> value, string saved = "设置已保存")
        {
            try
            {
                await owner.SaveDesktopHotkeys(value());
                if (Ready()) notice(saved);
            }
            catch (DesktopHotkeyConflictException) { Report("快捷键已被占用，请更换组合。"); }
            catch (ArgumentException) { Report("此组合已用于其他操作，请更换。"); }
            catch (Exception) { Report("保存失败，请重试。"); }
            finally { if (Ready()) render(); }
        }

        /// <summary>
        /// The text is kept in hotkeyNotice even when the page is gone, but is shown only while the
        /// page is ready.
        /// </summary>
        internal void Report(string text)
        {
            owner.hotkeyNotice = text;
            if (Ready()) notice(owner.hotkeyNotice);
        }
    }

    /// <summary>
    /// Holds the record and clear buttons for one hotkey action.
    /// </summary>
    private sealed class DesktopHotkeyRow
    {
        public DesktopHotkeySettingsPage page = null!;
        public DesktopHotkeyAction action;
        public Button record = null!;
        public Button clear = null!;

        internal async void RecordClick(object sender, RoutedEventArgs args)
        {
            // Refuses while a save is running or a hotkey modal is already open, so only one
            // recorder exists at a time.
            if (!page.Ready() || page.owner.hotkeysSaving || page.owner.HotkeyModalOpen)
                return;
            record.IsEnabled = false;
            try
            {
                // page.Ready is handed on so the recording flow can check that this page is still
                // current.
                await page.owner.RecordDesktopHotkey(action, page.Ready);
            }
            catch (DesktopHotkeyConflictException) { page.Report("快捷键已被占用，请更换组合。"); }
            catch (ArgumentException) { page.Report("此组合已用于其他操作，请更换。"); }
            catch (Exception) { page.Report("保存失败，请重试。"); }
            finally { if (page.Ready()) page.render(); }
        }

        internal async void ClearClick(object sender, RoutedEventArgs args)
        {
            // Clearing asks for confirmation and binds null for this action only; other actions
            // keep their chords.
            if (!page.Ready() || page.owner.hotkeysSaving || !await page.owner.L("清除全局快捷键", "清除后保留其他已设置的快捷键组合。", "取消", "清除") || !page.Ready())
                return;
            clear.IsEnabled = false;
            await page.SaveAsync(() => page.owner.hotkeyPreferences.WithBinding(action, null));
        }
    }

    /// <summary>
    /// Turns key presses in the recording dialog into a chord and enables the dialog's confirm
    /// button only for a chord the preferences accept.
    /// </summary>
    private sealed class DesktopHotkeyRecorder
    {
        public MainWindow owner = null!;
        public Func<bool> current = null!;
        public DesktopHotkeyAction action;
        public DesktopHotkeyChord? recorded;
        public TextBox input = null!;
        public TextBlock hint = null!;
        public ContentDialog dialog = null!;

        internal void InputKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (!current() || owner.hotkeysClosed)
                return;
            // Tab and Escape are left unhandled so focus movement and closing the dialog still
            // work.
            if (e.Key is VirtualKey.Tab or VirtualKey.Escape)
                return;
            e.Handled = true;
            // A modifier pressed alone is swallowed but not recorded; recording waits for a
            // non-modifier key.
            if (e.Key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu or VirtualKey.LeftWindows or VirtualKey.RightWindows)
                return;
            // Bit mask of held modifiers: Alt 1, Control 2, Shift 4, Windows 8. For example,
            // Ctrl+Shift+K gives 2|4 = 6 with K's virtual key code.
            var modifiers = (uint)((Pressed(VirtualKey.Control) ? 2 : 0)
                | (Pressed(VirtualKey.Menu) ? 1 : 0)
                | (Pressed(VirtualKey.Shift) ? 4 : 0)
                | (Pressed(VirtualKey.LeftWindows) || Pressed(VirtualKey.RightWindows) ? 8 : 0));
            Record(modifiers, (uint)e.Key);
        }

        internal void Record(uint modifiers, uint key)
        {
            if (!current() || owner.hotkeysClosed)
                return;
            try
            {
                // The chord constructor and WithBinding act as validation: either throws
                // ArgumentException for a chord that cannot be used. The preferences WithBinding
                // returns are discarded, so nothing is saved here.
                var chord = new DesktopHotkeyChord(modifiers, key);
                owner.hotkeyPreferences.WithBinding(action, chord);
                recorded = chord;
                input.Text = chord.ToString();
                SetLocalText(hint, "");
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (ArgumentException)
            {
                // A rejected chord clears the recorded value and field and disables confirmation,
                // so a bad chord can never be confirmed.
                recorded = null;
                input.Text = "";
                dialog.IsPrimaryButtonEnabled = false;
                SetLocalText(hint, "此组合不可用，请更换。");
            }
        }

        internal void PreviewChord(DesktopHotkeyChord chord)
        {
            // The chord is recorded only while this window is in the foreground and the recorder's
            // text box holds focus.
            if (GetForegroundWindow() == WindowNative.GetWindowHandle(owner)
                && ReferenceEquals(FocusManager.GetFocusedElement(owner.Root.XamlRoot), input))
                Record(chord.Modifiers, chord.Key);
        }

        internal void DialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // Focuses the text box on open so key presses reach InputKeyDown without a click.
            input.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// State for one invite dialog. Its controls and requests are tied to the account repository,
    /// user and session generation that were current when it opened.
    /// </summary>
    private sealed class InviteDialogSession
    {
        public MainWindow owner = null!;
        public bool closed;
        public CancellationTokenSource lifetime = null!;
        public AccountRepository repository = null!;
        public string uid = "";
        public int generation;
        public int view;
        public bool profileChanged;
        public DispatcherTimer ownerTimer = null!;
        public TextBox input = null!;
        public Button bind = null!;
        public Button claim = null!;
        public TextBlock notice = null!;
        public StackPanel panel = null!;
        public ContentDialog dialog = null!;
        public bool busy;
        public bool bound;

        internal bool Ready()
        {
            // Ready requires the same repository object, the same user uid, the same session
            // generation and the same operations view as when the dialog opened.
            return owner.Root.IsLoaded && !closed && !lifetime.IsCancellationRequested && ReferenceEquals(owner.account, repository)
                && repository.Current?.Uid == uid && repository.SessionGeneration == generation
                && owner.operationsViewGeneration == view;
        }

        internal void Close()
        {
            if (closed)
                return;
            // Computed before closed is set, because Ready returns false afterwards.
            var shouldRefresh = profileChanged && Ready() && owner.state.Route == ShellRoute.Account;
            closed = true;
            // Cancels in-flight bind, claim or refresh requests that use lifetime.Token.
            lifetime.Cancel();
            ownerTimer.Stop();
            input.Text = "";
            input.IsEnabled = false;
            bind.IsEnabled = false;
            claim.IsEnabled = false;
            WindowsClientText.Unbind(notice, "text");
            notice.Text = "";
            panel.Children.Clear();
            // Owner references are cleared only if they still point at this dialog, so a newer
            // dialog's state is left alone.
            if (owner.operationsInvalidation is { } invalidation && ReferenceEquals(invalidation.Dialog, dialog))
                owner.operationsInvalidation = null;
            if (ReferenceEquals(owner.operationsDialog, dialog)) owner.operationsDialog = null;
            // Navigating to the account page again re-renders it after a claimed reward changed
            // the profile.
            if (shouldRefresh) owner.Navigate(ShellRoute.Account);
        }

        internal void CloseAndHide()
        {
            Close();
            dialog.Hide();
        }

        /// <summary>
        /// Once bound, the input and bind button stay disabled; the claim button depends only on
        /// busy.
        /// </summary>
        internal void SetBusy(bool value)
        {
            busy = value;
            input.IsEnabled = !value && !bound;
            bind.IsEnabled = !value && !bound;
            claim.IsEnabled = !value;
        }

        /// <summary>
        /// Every way of closing the dialog runs the same cleanup.
        /// </summary>
        internal void DialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args) => Close();

        /// <summary>
        /// Polls readiness and closes the dialog when the account, session or view has changed
        /// underneath it.
        /// </summary>
        internal void OwnerTimerTick(object? sender, object args)
        {
            if (!Ready())
                CloseAndHide();
        }

        internal async Task BindAsync()
        {
            if (!Ready() | busy | bound)
                return;
            SetBusy(true);
            SetLocalText(notice, "正在绑定邀请码");
            try
            {
                var normalized = AccountRepository.NormalizeInviteCode(input.Text);
                await repository.BindInviteAsync(normalized, generation, lifetime.Token);
                // If the session changed during the request, the result is not shown and busy is
                // not reset.
                if (!Ready())
                    return;
                bound = true;
                input.Text = "";
                SetLocalText(notice, "邀请码已绑定。");
            }
            catch (OperationCanceledException) when (!Ready()) { }
            catch (Exception error)
            {
                if (Ready())
                {
                    // An ApiException with code 3803 also marks the session bound, so the bind
                    // controls stay disabled.
                    if (error is ApiException { Code: 3803 }) bound = true;
                    SetLocalText(notice, InviteError(error));
                }
            }
            finally { if (Ready()) SetBusy(false); }
        }

        internal async Task ClaimAsync()
        {
            if (!Ready() | busy)
                return;
            SetBusy(true);
            SetLocalText(notice, "正在领取邀请奖励");
            try
            {
                var seconds = await repository.ClaimInviteAsync(generation, lifetime.Token);
                if (!Ready())
                    return;
                // A result of zero seconds means there was nothing to claim, and no profile
                // refresh is made.
                if (seconds == 0)
                {
                    SetLocalText(notice, "暂无可领取的奖励。");
                    return;
                }
                // The count is formatted with the invariant culture, so 3600 is shown as 3600
                // whatever the locale.
                SetLocalTemplate(notice, "已领取 {seconds} 秒会员时长。", new Dictionary<string, string>
                {
                    ["seconds"] = seconds.ToString(CultureInfo.InvariantCulture),
                });
                try
                {
                    // The claim has already succeeded here; if the profile refresh fails, the
                    // success message is kept with a note, and profileChanged stays false.
                    await repository.RefreshInviteProfileAsync(generation, lifetime.Token);
                    if (Ready())
                        profileChanged = true;
                }
                catch (OperationCanceledException) when (!Ready()) { }
                catch (Exception)
                {
                    if (Ready())
                        SetLocalTemplate(
                            notice,
                            "已领取 {seconds} 秒会员时长；账号状态暂时无法刷新，请稍后刷新账号。",
                            new Dictionary<string, string> { ["seconds"] = seconds.ToString(CultureInfo.InvariantCulture) });
                }
            }
            catch (OperationCanceledException) when (!Ready()) { }
            catch (Exception error) { if (Ready()) SetLocalText(notice, InviteError(error)); }
            finally { if (Ready()) SetBusy(false); }
        }

        /// <summary>
        /// Fire-and-forget; BindAsync handles its own errors and readiness.
        /// </summary>
        internal void BindClick(object sender, RoutedEventArgs e) => _ = BindAsync();

        internal void ClaimClick(object sender, RoutedEventArgs e) => _ = ClaimAsync();
    }

    private sealed class InviteCodeCopy
    {
        public InviteOverview data = null!;
        public Button copy = null!;
        public InviteDialogSession session = null!;

        /// <summary>
        /// Copies the invite code only while the invite session is ready, then relabels the button
        /// to confirm the copy.
        /// </summary>
        internal void CopyClick(object sender, RoutedEventArgs e)
        {
            if (!session.Ready())
                return;
            var package = new DataPackage();
            package.SetText(data.Code);
            Clipboard.SetContent(package);
            SetLocalContent(copy, "已复制", null, null);
        }
    }

    private sealed partial class AccountBindingSession
    {
        /// <summary>
        /// Holds the controls, mode flags and session snapshot for the account-binding flow; view
        /// and session are compared against the owner's counters like the other sessions here.
        /// </summary>
        public MainWindow owner = null!;
        public AccountRepository repository = null!;
        public bool closed;
        public int view;
        public int session;
        public UserProfile original = null!;
        public TextBlock explanation = null!;
        public bool loginMode;
        public bool unbound;
        public TextBox email = null!;
        public PasswordBox password = null!;
        public Button submit = null!;
        public bool busy;
        public bool loadedRules;
        public Button send = null!;
        public TextBox code = null!;
        public bool codeRequired;
        public Button forgot = null!;
        public Button bindMode = null!;
        public Button existingMode = null!;
        public Button rulesRetry = null!;
        public bool rulesLoading;
        public bool rulesFailed;
        public Button restoreLocal = null!;
        public bool localRestoreAvailable;
        public bool checkingLocalAccount;
        public Button deviceLocal = null!;
        public TextBlock notice = null!;
        public CancellationTokenSource lifetime = null!;
        public bool forcedCode;
        public TextBlock localNotice = null!;

        /// <summary>
        /// Passes the default token, so lifetime cancellation does not stop this restore.
        /// </summary>
        internal async Task RestoreRetainedSessionAsync()
        {
            await repository.RestoreRetainedSessionAsync(default);
        }
    }
}
