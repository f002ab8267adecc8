/*
 * Manages the window's global desktop hotkeys and two account-driven dialogs: the invite overview
 * and launch promotions. Hotkey preferences are read from a secure store, registered with the OS
 * through a registrar, edited in settings rows, and captured in a recording dialog. The shared
 * counter hotkeyGeneration is bumped on every save, close and recording, so hotkey work queued
 * earlier can tell it is stale. operationsDialog acts as a single modal slot, and flags such as
 * promotionDialogOpen and trialDialogOpen keep other dialogs and hotkeys away.
 * InitializeDesktopHotkeys must finish before saving works, since it sets hotkeysReadable and
 * creates the registrar.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Gartevan.Data;
using Gartevan.Data.Local;
using Gartevan.Data.Native;
using Gartevan.Data.Network;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns at once if already initialized or if the window has closed. hotkeysReady is set in
    /// the finally block, so the settings page stops showing its loading text even when reading or
    /// registering fails.
    /// </summary>
    private async Task InitializeDesktopHotkeys()
    {
        if (hotkeysReady || hotkeysClosed) return;
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "browser-secure");
            hotkeyStore = new DesktopHotkeyStore(new WindowsSecureStore(directory));
            var preferences = await hotkeyStore.ReadAsync();
            // The window may have closed during the read; stopping here avoids creating a
            // registrar after CloseDesktopHotkeys has already run.
            if (hotkeysClosed) return;
            // hotkeysReadable becomes true only after a successful read, and the catch below uses
            // it to choose between two messages.
            hotkeyPreferences = preferences;
            hotkeysReadable = true;
            // The registrar receives the native window handle and DesktopHotkeyCommand as its
            // callback for pressed hotkeys.
            hotkeyRegistrar = new DesktopHotkeyRegistrar(WinRT.Interop.WindowNative.GetWindowHandle(this), DesktopHotkeyCommand);
            // Registration is prepared first and committed second. The plan is disposed when the
            // block ends, whether or not Commit ran.
            using var plan = hotkeyRegistrar.Prepare(preferences);
            plan.Commit();
        }
        catch (DesktopHotkeyConflictException)
        {
            // A conflict means another program already holds one of the chords; the notice asks
            // the user to pick a different combination.
            hotkeyNotice = "快捷键已被占用，请更换组合。";
        }
        catch (Exception)
        {
            // If the read succeeded, the failure happened during registration, so the notice says
            // hotkeys are temporarily unavailable; otherwise it asks the user to reopen the app.
            hotkeyNotice = hotkeysReadable ? "全局快捷键暂时不可用。" : "快捷键设置读取失败，请重新打开应用。";
        }
        finally
        {
            hotkeysReady = true;
        }
    }

    /// <summary>
    /// Throws instead of returning silently, so the caller sees a refused save. hotkeysSaving
    /// blocks re-entry and also makes DesktopHotkeyCommand ignore presses during the save. Prepare
    /// runs before the store write, so a conflicting chord fails before anything is written. If the
    /// write throws, the plan is disposed uncommitted and hotkeyPreferences keeps its old value.
    /// </summary>
    private async Task SaveDesktopHotkeys(DesktopHotkeyPreferences next)
    {
        if (hotkeysClosed || !hotkeysReadable || hotkeyRegistrar is null || hotkeyStore is null || hotkeysSaving) throw new InvalidOperationException("Hotkey settings unavailable or busy.");
        hotkeysSaving = true;
        // Bumping the generation invalidates any hotkey invocation queued under the old bindings.
        hotkeyGeneration++;
        try
        {
            using var plan = hotkeyRegistrar.Prepare(next);
            await hotkeyStore.WriteAsync(next);
            hotkeyPreferences = next;
            // If the window closed during the write, the registrar has been disposed, so Commit is
            // skipped while the stored and in-memory preferences still update.
            if (!hotkeysClosed) plan.Commit();
            // The notice is cleared only after a successful save; a failed save leaves the earlier
            // notice in place.
            hotkeyNotice = null;
        }
        finally
        {
            hotkeysSaving = false;
        }
    }

    /// <summary>
    /// Sets hotkeysClosed first so that pending awaits in initialize, save and queued lambdas all
    /// bail out. Errors from disposing the registrar are swallowed because the window is going
    /// away.
    /// </summary>
    private void CloseDesktopHotkeys()
    {
        hotkeysClosed = true;
        hotkeyGeneration++;
        try { hotkeyRegistrar?.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>
    /// True while any client modal, browser-owned modal, operations dialog, promotion, trial,
    /// checkout or sidebar account dialog is open; hotkey presses are ignored while it holds.
    /// </summary>
    private bool HotkeyModalOpen => clientModalCount > 0 || browser?.HasOwnedModal == true || operationsDialog is not null || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen || sidebarAccountDialogOpen;

    /// <summary>
    /// Registrar callback for a pressed hotkey. It filters out presses while closed, saving,
    /// blocked by a modal, or globally disabled. It then captures the hotkey, view and
    /// browser-modal generations plus the browser instance, and queues the action onto the window's
    /// DispatcherQueue so it runs on the UI thread.
    /// </summary>
    private void DesktopHotkeyCommand(DesktopHotkeyAction action)
    {
        if (hotkeysClosed || hotkeysSaving || HotkeyModalOpen || !hotkeyPreferences.Enabled) return;
        var generation = hotkeyGeneration;
        var viewGeneration = operationsViewGeneration;
        var sourceBrowser = browser;
        var browserGeneration = browser?.OwnedModalGeneration ?? 0;
        // The queued run re-checks these captures (with the operations view and the browser
        // identity) and carries out the action; see DesktopHotkeyInvocation.
        var invocation = new DesktopHotkeyInvocation { owner = this, generation = generation, viewGeneration = viewGeneration, sourceBrowser = sourceBrowser, browserGeneration = browserGeneration, action = action };
        // If TryEnqueue returns false, the press is dropped.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Re-checks hotkeysClosed and requires loaded content with a XamlRoot at the moment
            // the queued work runs, not when it was queued.
            if (hotkeysClosed || Content is not FrameworkElement root || root.XamlRoot is null) return;
            invocation.Run();
        });
    }

    /// <summary>
    /// Maps each action to its settings label. Any value outside the six listed throws.
    /// AddDesktopHotkeySettings loops over every enum value, so a new DesktopHotkeyAction member
    /// needs a case here.
    /// </summary>
    private static string HotkeyTitle(DesktopHotkeyAction action) => action switch
    {
        DesktopHotkeyAction.ToggleConnection => "连接 / 断开 VPN",
        DesktopHotkeyAction.ToggleWindow => "显示 / 隐藏主窗口",
        DesktopHotkeyAction.AutoFastest => "切换至自动极速",
        DesktopHotkeyAction.OpenSearch => "打开 PRIRALOR 搜索",
        DesktopHotkeyAction.NewPrivateTab => "新建无痕标签",
        DesktopHotkeyAction.Speedtest => "网络测速",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// Builds the hotkey section of a settings page. row produces a labelled row from a title, a
    /// description and a control; pageCurrent, render and notice go to DesktopHotkeySettingsPage.
    /// Every control here starts disabled unless initialization succeeded, a registrar exists and
    /// no save is running.
    /// </summary>
    private void AddDesktopHotkeySettings(StackPanel group, Func<string, string, FrameworkElement?, Grid> row, Func<bool> pageCurrent, Action render, Action<string> notice)
    {
        var enabled = new ToggleSwitch
        {
            Name = "GlobalHotkeysEnabled",
            IsOn = hotkeyPreferences.Enabled,
            IsEnabled = hotkeysReady && hotkeysReadable && hotkeyRegistrar is not null && !hotkeysSaving
        };
        // The switch shows the localized "on" text as OnContent, and OffContent is set in the same
        // callback.
        WindowsClientText.Bind(enabled, "开", (target, value) => { var control = (ToggleSwitch)target; control.OnContent = value; control.OffContent = L("关"); }, "text", null, null);
        // The handlers (confirmation, save, error notices, re-render) live in
        // DesktopHotkeySettingsPage and DesktopHotkeyRow.
        var page = new DesktopHotkeySettingsPage { owner = this, pageCurrent = pageCurrent, enabled = enabled, notice = notice, render = render };
        enabled.Toggled += page.EnabledToggled;
        group.Children.Add(row("启用全局快捷键", "在其他应用或窗口隐藏时也能使用。", enabled));
        // Shown only while InitializeDesktopHotkeys has not yet finished.
        if (!hotkeysReady) group.Children.Add(LocalText("正在读取", 13, "PriralorSecondary"));
        // Shows whatever notice initialization or a failed registration left behind.
        if (hotkeyNotice is not null) group.Children.Add(LocalText(hotkeyNotice, 13, "PriralorSecondary"));
        foreach (var action in Enum.GetValues<DesktopHotkeyAction>())
        {
            var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            // The button's own callback does nothing; clicks go to the DesktopHotkeyRow handlers
            // attached below. Names embed the action, for example GlobalHotkeyRecordSpeedtest.
            var recordButton = LocalButton("录制", () => { }, false);
            recordButton.Name = $"GlobalHotkeyRecord{action}";
            var clearButton = LocalButton("清除", () => { }, false);
            clearButton.Name = $"GlobalHotkeyClear{action}";
            recordButton.IsEnabled = enabled.IsEnabled;
            // Clear is enabled only when the action currently has a binding.
            clearButton.IsEnabled = enabled.IsEnabled && hotkeyPreferences.Bindings.ContainsKey(action);
            var hotkeyRow = new DesktopHotkeyRow { page = page, action = action, record = recordButton, clear = clearButton };
            recordButton.Click += hotkeyRow.RecordClick;
            clearButton.Click += hotkeyRow.ClearClick;
            actions.Children.Add(recordButton);
            actions.Children.Add(clearButton);
            // The row description is the bound chord's ToString, or "not set" when the action has
            // no binding.
            group.Children.Add(row(HotkeyTitle(action), hotkeyPreferences.Bindings.TryGetValue(action, out var binding) ? binding.ToString() : "未设置", actions));
        }
        // As with the row buttons, the real click handler is page.ResetClick; page.reset is set
        // before that handler is attached.
        var reset = LocalButton("恢复默认快捷键", () => { }, false);
        reset.Name = "GlobalHotkeysReset";
        reset.IsEnabled = enabled.IsEnabled;
        page.reset = reset;
        reset.Click += page.ResetClick;
        group.Children.Add(reset);
        group.Children.Add(LocalText("恢复默认会关闭全局快捷键，并还原窗口和 VPN 的预设组合。", 13, "PriralorSecondary"));
    }

    /// <summary>
    /// Opens a modal dialog that captures one chord for an action. It returns at once if hotkeys
    /// are closed, there is no registrar, or another operations dialog is open. Chords arrive by
    /// two routes: KeyDown on the read-only box, and the registrar's RecordingChord callback. The
    /// new binding is saved only when Save was pressed, a chord was captured, current() still
    /// holds, and the window is open.
    /// </summary>
    private async Task RecordDesktopHotkey(DesktopHotkeyAction action, Func<bool> current)
    {
        if (hotkeysClosed || hotkeyRegistrar is null || operationsDialog is not null) return;
        var panel = new StackPanel { Spacing = 12, MinWidth = 300 };
        panel.Children.Add(LocalText(HotkeyTitle(action), 16, "PriralorInk"));
        panel.Children.Add(LocalText("点击录制框，然后按 Ctrl 或 Alt 与字母、数字或功能键的组合；F12 和 Windows 键不可用。", 14, "PriralorSecondary"));
        var input = new TextBox { Name = "GlobalHotkeyRecording", IsReadOnly = true };
        WindowsClientText.Bind(input, "按下快捷键组合", (target, value) => ((TextBox)target).PlaceholderText = value, "text", null, null);
        panel.Children.Add(input);
        var hint = LocalText("", 13, "PriralorSecondary");
        panel.Children.Add(hint);
        DesktopHotkeyChord? recorded = null;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "录制全局快捷键",
            Content = panel,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            IsPrimaryButtonEnabled = false
        };
        SetLocalDialogTitle(dialog, "录制全局快捷键", null);
        SetLocalDialogPrimary(dialog, "保存");
        SetLocalDialogClose(dialog, "取消");
        var recorder = new DesktopHotkeyRecorder { owner = this, current = current, action = action, input = input, hint = hint, dialog = dialog };
        input.KeyDown += (_, args) =>
        {
            // Modifiers come from DesktopHotkeyModifierReader rather than from the event
            // arguments.
            var key = args.Key;
            // Tab and Escape pass through so focus moves and the dialog can close.
            if (key is VirtualKey.Tab or VirtualKey.Escape) return;
            args.Handled = true;
            var modifiers = DesktopHotkeyModifierReader.Current();
            // A bare Ctrl or Alt press clears any earlier capture and disables Save until a
            // non-modifier key arrives.
            if (key is VirtualKey.Control or VirtualKey.Menu or VirtualKey.LeftControl or VirtualKey.RightControl or VirtualKey.LeftMenu or VirtualKey.RightMenu)
            {
                input.Text = string.Empty; recorded = null; dialog.IsPrimaryButtonEnabled = false;
                // Exactly Ctrl+Alt shows the localized "Ctrl + Alt + ？". Otherwise any Alt flag
                // wins: Alt with other flags still shows "Alt + ?". Ctrl follows, and no
                // recognized modifier leaves the hint empty.
                hint.Text = modifiers == (DesktopHotkeyModifiers.Control | DesktopHotkeyModifiers.Alt) ? L("Ctrl + Alt + ？") : modifiers.HasFlag(DesktopHotkeyModifiers.Alt) ? "Alt + ?" : modifiers.HasFlag(DesktopHotkeyModifiers.Control) ? "Ctrl + ?" : "";
                return;
            }
            // Ignored without clearing the previous capture: F12 when no modifier other than
            // Window is held, either Windows key, and any modifiers value that is not a named
            // member of DesktopHotkeyModifiers.
            if ((key == VirtualKey.F12 && (modifiers & ~DesktopHotkeyModifiers.Window) == DesktopHotkeyModifiers.None) || key is VirtualKey.LeftWindows or VirtualKey.RightWindows || !Enum.IsDefined(typeof(DesktopHotkeyModifiers), (int)modifiers)) return;
            // The recorder refuses a chord another action already holds (WithBinding), then the
            // chord runs through the same parser used for stored settings. A chord the parser
            // would drop from the bindings cannot be saved, so save and load accept the same set.
            recorder.Record((uint)modifiers, (uint)key);
            recorded = recorder.recorded;
            if (recorded is null) return;
            // The $$$ raw string keeps single braces literal, so this builds a stored-format
            // document holding only this binding. Save is enabled only if Parse keeps the binding
            // under this action.
            dialog.IsPrimaryButtonEnabled = DesktopHotkeyPreferences.Parse($$$"""{"version":1,"enabled":true,"bindings":{"{{{action}}}":"{{{recorded}}}"}}""").Bindings.ContainsKey(action);
            // When the parser drops the chord, the hint says it must include Ctrl or Alt.
            hint.Text = dialog.IsPrimaryButtonEnabled ? "" : L("需要包含 Ctrl 或 Alt");
        };
        // Chords reported by the registrar are moved onto the UI thread and ignored once this
        // dialog no longer owns the operations slot.
        hotkeyRegistrar.RecordingChord = chord => DispatcherQueue.TryEnqueue(() =>
        {
            if (operationsDialog != dialog) return;
            // Only while this window is in front and the recording box has focus.
            recorder.PreviewChord(chord);
            // PreviewChord applies the same checks as Record; the chord is accepted only if the
            // recorder's result equals the reported chord.
            if (recorder.recorded is not { } previewed || previewed != chord) return;
            recorded = chord;
            input.Text = chord.ToString();
            dialog.IsPrimaryButtonEnabled = DesktopHotkeyPreferences.Parse($$$"""{"version":1,"enabled":true,"bindings":{"{{{action}}}":"{{{chord}}}"}}""").Bindings.ContainsKey(action);
            hint.Text = dialog.IsPrimaryButtonEnabled ? "" : L("需要包含 Ctrl 或 Alt");
        });
        // Order matters: bump the generation, suppress registered hotkeys, then claim the
        // operations slot before showing, so HotkeyModalOpen and other dialogs already see it.
        var saved = false;
        hotkeyGeneration++;
        hotkeyRegistrar.Suppressed = true;
        operationsDialog = dialog;
        try
        {
            dialog.Opened += recorder.DialogOpened;
            saved = await ShowClientDialogAsync(dialog, true) == ContentDialogResult.Primary;
        }
        finally
        {
            // The slot is cleared only if it still holds this dialog. Suppression is lifted and
            // the generation bumped again, which also invalidates anything queued while recording.
            if (operationsDialog == dialog) operationsDialog = null;
            hotkeyRegistrar.RecordingChord = null;
            hotkeyRegistrar.Suppressed = false;
            hotkeyGeneration++;
        }
        // The save runs after the dialog is gone, and exceptions from SaveDesktopHotkeys propagate
        // to this method's caller.
        if (saved && recorded is { } chord && current() && !hotkeysClosed) await SaveDesktopHotkeys(hotkeyPreferences.WithBinding(action, chord));
    }

    /// <summary>
    /// API codes 3801 through 3806 get invite-specific messages, and other API codes fall back to
    /// AccountError. An ArgumentException gets an input-format message saying 6-character codes are
    /// case-sensitive.
    /// </summary>
    private static string InviteError(Exception error)
    {
        if (error is ApiException api) return api.Code switch
        {
            3801 => "邀请码无效，请核对后重试。",
            3802 => "不能填写自己的邀请码。",
            3803 => "已绑定其他邀请人，无法更改。",
            3804 => "当前账号不符合邀请码绑定条件。",
            3805 => "已超过可填写邀请码的期限。",
            3806 => "当前没有可领取奖励的邀请活动。",
            _ => AccountError(error)
        };
        return error is ArgumentException ? "请输入有效的邀请码，6 位代码需保留大小写。" : AccountError(error);
    }

    /// <summary>
    /// Shows the invite dialog while its data is still loading, then fills it in. It captures the
    /// repository, uid, session generation and view generation. Current() compares them with live
    /// state, so a result that arrives after logout, an account switch or a view change is dropped.
    /// Bind and claim actions go through InviteDialogSession.
    /// </summary>
    private async Task ShowInviteOverviewDialog()
    {
        var repository = account;
        if (repository?.Current is not { } profile || accountBusy || operationsDialog is not null || sidebarAccountDialogOpen || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen) return;
        var uid = profile.Uid;
        var generation = repository.SessionGeneration;
        var view = operationsViewGeneration;
        using var lifetime = new CancellationTokenSource();
        var closed = false;
        var panel = new StackPanel { Spacing = 12 };
        var summary = LocalText("正在读取", 14, "PriralorInk");
        panel.Children.Add(summary);
        var input = new TextBox { MaxLength = 200 }; SetLocalHeader(input, "填写好友邀请码"); SetLocalPlaceholder(input, "输入 6 位或历史 16 位邀请码");
        var notice = Text("", 14, "PriralorInk"); var bind = new Button(); SetLocalContent(bind, "绑定邀请码", null, null);
        var claim = new Button(); SetLocalContent(claim, "领取邀请奖励", null, null);
        var dialog = new ContentDialog { Content = new ScrollViewer { Content = panel, MaxHeight = 400 } };
        SetLocalDialogTitle(dialog, "邀请好友", null);
        SetLocalDialogClose(dialog, "关闭");
        operationsDialog = dialog;
        // Every 100 ms the timer refocuses Root while an operations dialog is set and no popup is
        // open. The first tick that finds a popup, finds no operations dialog, or throws stops the
        // timer and unhooks it.
        var ownerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        void StopOwnerTimer() { try { ownerTimer.Stop(); } catch { } finally { ownerTimer.Tick -= OwnerTick; } }
        void OwnerTick(object? _, object __) { try { if (operationsDialog is not null && VisualTreeHelper.GetOpenPopupsForXamlRoot(Root.XamlRoot).Count == 0) Root.Focus(FocusState.Programmatic); else StopOwnerTimer(); } catch { StopOwnerTimer(); } }
        // Lets other code close this dialog: it marks the dialog closed, cancels the overview
        // request and any session work that uses the token, then hides the dialog.
        operationsInvalidation = (dialog, () => { closed = true; lifetime.Cancel(); dialog.Hide(); });
        // Bind and claim run on the dialog's session state (InviteDialogSession), with the controls above.
        var session = new InviteDialogSession { owner = this, lifetime = lifetime, repository = repository, uid = uid, generation = generation, view = view, ownerTimer = ownerTimer, input = input, bind = bind, claim = claim, notice = notice, panel = panel, dialog = dialog };
        // Closing is cancelled only while session.busy is set and the dialog has not already been
        // marked closed; in every other case close() marks it closed.
        dialog.Closing += (_, args) => { var current = session.bound ? profile.OfferingCode == input.Text.Trim() : repository.Current?.Uid == uid; if (!close() && (session.busy || !current)) args.Cancel = true; };
        ownerTimer.Tick += OwnerTick;
        bool Current() => !closed && operationsViewGeneration == view && operationsDialog == dialog && repository.Current?.Uid == uid && repository.SessionGeneration == generation;
        bind.Click += session.BindClick; claim.Click += session.ClaimClick;
        ownerTimer.Start();
        try
        {
            var showing = ShowAccountDialogAsync(dialog);
            try
            {
                // The request carries the captured session generation and the lifetime token, so
                // invalidation cancels it.
                var data = await repository.InviteOverviewAsync(generation, lifetime.Token);
                if (Current())
                {
                    panel.Children.Clear();
                    panel.Children.Add(LocalTemplate("我的邀请码：{code}", "code", data.Code, 16, "PriralorInk"));
                    // The count is formatted with the invariant culture, and CountCapped adds a
                    // "+" after it.
                    panel.Children.Add(LocalTemplate(data.CountCapped ? "已邀请 {count}+ 人" : "已邀请 {count} 人", "count", data.InvitedCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture), 14, "PriralorInk"));
                    var copy = new Button(); SetLocalContent(copy, "复制邀请码", null, null);
                    copy.Click += new InviteCodeCopy { data = data, copy = copy, session = session }.CopyClick;
                    panel.Children.Add(copy);
                    var activities = new StackPanel { Spacing = 10 }; activities.Children.Add(input); activities.Children.Add(LocalText("邀请码绑定资格和可填写期限由服务端确认。", 14, "PriralorInk")); activities.Children.Add(bind); activities.Children.Add(claim); activities.Children.Add(notice);
                    activities.Children.Add(LocalText("邀请活动", 16, "PriralorInk"));
                    if (data.Campaigns.Count == 0) activities.Children.Add(LocalText("暂无邀请活动", 14, "PriralorInk"));
                    foreach (var campaign in data.Campaigns) { activities.Children.Add(Text(campaign.Title, 16, "PriralorInk")); activities.Children.Add(Text(campaign.Body, 14, "PriralorInk")); }
                    panel.Children.Add(activities);
                }
            }
            catch (OperationCanceledException) when (!Current()) { }
            catch (Exception error) { if (Current()) { panel.Children.Clear(); SetLocalText(summary, InviteError(error)); panel.Children.Add(summary); } }
            // The dialog task is awaited after loading, so the finally block runs only once the
            // dialog has closed.
            await showing;
        }
        finally
        {
            // Cleanup order: stop the timer, release invalidation and the slot if they belong to
            // this dialog, reload the account page if a bind changed the profile, then clear
            // account focus.
            StopOwnerTimer();
            if (operationsInvalidation?.Dialog == dialog) operationsInvalidation = null;
            operationsDialog = null;
            if (session.profileChanged) ReloadAccountPage();
            ClearAccountFocus();
        }
        // Returns true if the dialog was already closed, or marks it closed and hides it. Returns
        // false only while a session operation is busy.
        bool close()
        {
            if (closed) return true;
            if (session.busy) return false;
            closed = true;
            dialog.Hide();
            return true;
        }
    }

    /// <summary>
    /// A promotion may appear only when no other dialog, operations route, checkout,
    /// picture-in-picture video, account work or VPN operation is active, the app is not
    /// backgrounded, and focus is not in a text or password box.
    /// </summary>
    private bool CanPresentPromotion => operationsDialog is null && !IsOperationsRoute(state.Route) && !trialDialogOpen && !checkoutDialogOpen && !checkoutStarting && browser?.VideoPictureInPicture != true && !accountBusy && !sidebarAccountDialogOpen && !vpn.Busy && backgroundSince is null && Root.XamlRoot is { } root && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root) is not TextBox and not PasswordBox;

    /// <summary>
    /// Picks the due item for the slot, records "delivered" before showing it, then rechecks
    /// presentability after that await. ownerView is the operations view generation on operations
    /// routes and the session generation otherwise. Later, "claimed" or "dismissed" is recorded.
    /// </summary>
    private async Task ShowLaunchPromotion(JsonElement data, int generation, string slot = "popup", string trigger = "launch")
    {
        if (account?.Current is null || generation != account.SessionGeneration || !CanPresentPromotion || promotionDialogOpen) return;
        PromotionItem? item;
        var ownerView = IsOperationsRoute(state.Route) ? operationsViewGeneration : account.SessionGeneration;
        try
        {
            item = PromotionPresenter.Due(data, account.Current.Uid, ownerView, generation, slot);
            if (item is null) return;
            if (!await account.RecordLaunchDeliveryAsync(generation, item, "delivered", false)) return;
            if ((IsOperationsRoute(state.Route) ? operationsViewGeneration : account.SessionGeneration) != ownerView || !CanPresentPromotion) return;
        }
        catch (Exception) { return; }
        var panel = new StackPanel { Width = 360 };
        if (!string.IsNullOrWhiteSpace(item.ImageUrl))
        {
            try
            {
                var image = new BitmapImage(new Uri(item.ImageUrl))
                {
                    DecodePixelWidth = 360,
                    DecodePixelType = DecodePixelType.Logical
                };
                // Scales the image height to a 360-wide layout and divides by 180. For example,
                // 720×540 gives ceil(540·360/720)=270, a ratio of 1.5. Missing or out-of-range
                // sizes fall back to 180, a ratio of 1.
                var height = ((item.ImageWidth is >= 1 and <= 4096 && item.ImageHeight is >= 1 and <= 4096 ? Math.Min(item.ImageHeight!.Value, Math.Max(1, (int)Math.Ceiling((double)item.ImageHeight.Value * 360 / item.ImageWidth!.Value))) : (int?)null) ?? 180) / 180d;
                // The ratio is clamped to 0.75 through 1.5. A 100×50 image gives min(50,180)=50, a
                // ratio of about 0.28, clamped to a height of 135.
                var safeHeight = Math.Clamp(height, 0.75, 1.5) * 180d;
                // At a height of 180: max(160, 117)=160, times 0.78, gives 124.8. At 270: 175.5 ×
                // 0.78 ≈ 136.9.
                var shadowWidth = Math.Min(332, Math.Max(160, safeHeight * 0.65)) * 0.78;
                panel.Children.Add(new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = shadowWidth,
                    CornerRadius = new CornerRadius(Math.Max(6, safeHeight * 0.025)),
                    BorderBrush = (Brush)Application.Current.Resources["PriralorLightBorder"],
                    BorderThickness = new Thickness(1),
                    Shadow = new ThemeShadow(),
                    Translation = new global::System.Numerics.Vector3(0, 0, 36),
                    Child = RoundedCorners(new Image
                    {
                        Source = image,
                        Width = 332,
                        Height = safeHeight,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
                    }, 6)
                });
            }
            catch (Exception imageError) { WindowsDiagnostics.ReportBestEffortFailure(imageError); }
        }
        // The button's own callback does nothing; the Click handler attached below does the work.
        var ok = CenteredLocalButton("领取", () => { }, true);
        ok.HorizontalAlignment = HorizontalAlignment.Center; ok.Width = 180;
        panel.Children.Add(ok);
        var dialog = new ContentDialog { Title = "特惠推荐", Content = new ScrollViewer { Content = panel, MaxHeight = 520 } };
        SetLocalDialogTitle(dialog, "特惠推荐");
        // Both flags are set so that checks on either one block other dialogs, and the browser is
        // told a presentation modal is open.
        trialDialogOpen = true;
        promotionDialogOpen = true;
        browser?.SetPresentationModalOpen(true);
        // A PromotionStateMissingException in this phase shows an update banner if the session is
        // unchanged. It includes the recovery key only when the recovery URL passes
        // SignedAuthority. The finally block always clears both flags and the browser's modal
        // state.
        try
        {
            var claimed = false;
            // Each opening starts unclaimed.
            dialog.Opened += (_, _) => claimed = false;
            ok.Click += (_, _) =>
            {
                // On operations routes only the view generation is compared; elsewhere a session
                // generation change or a different uid makes the offer unavailable.
                if (IsOperationsRoute(state.Route) ? operationsViewGeneration != ownerView : account.SessionGeneration != generation || account.Current?.Uid != item.Uid) { dialog.Hide(); LaunchBanner.Show(L("优惠推荐暂时不可用"), InfoBarSeverity.Error); return; }
                claimed = true;
                // The claim is recorded in the background. If it was recorded or the user changed,
                // and the item has a target route, that target opens before the commit. If it was
                // recorded without a target, the item is committed. Otherwise an error banner
                // shows.
                RunLaunchBackground(async () =>
                {
                    var claimedRecord = await account.RecordLaunchDeliveryAsync(generation, item, "claimed", true);
                    if ((claimedRecord || account.Current?.Uid != item.Uid) && item.TargetRoute is { } route) { dialog.Hide(); await OpenPromotionTarget(route, item.TargetUrl); account.CommitPromotion(item); }
                    else if (claimedRecord) { dialog.Hide(); account.CommitPromotion(item); }
                    else LaunchBanner.Show(L("优惠推荐暂时不可用"), InfoBarSeverity.Error);
                });
                dialog.Hide();
            };
            await ShowClientDialogAsync(dialog);
            // "dismissed" is recorded only when the offer was not claimed.
            if (!claimed) await account.RecordLaunchDeliveryAsync(generation, item, "dismissed", false);
        }
        catch (PromotionStateMissingException error) { if (account?.Current is not null && generation == account.SessionGeneration) LaunchBanner.Show(!string.IsNullOrWhiteSpace(error.RecoveryKey) && error.RecoveryUrl is not null && UpdatePlan.SignedAuthority(error.RecoveryUrl) ? string.Format(L("客户端版本已过旧，请前往官网更新。错误码：{0}"), error.RecoveryKey) : L("客户端版本已过旧，请从官方网站获取新版。"), InfoBarSeverity.Error); }
        finally { promotionDialogOpen = false; trialDialogOpen = false; browser?.SetPresentationModalOpen(false); }
    }

    /// <summary>
    /// Fetches promotions once per call and ignores re-entry. The results go to the browser's
    /// shortcuts, then the splash slot (on launch only), then the popup slot, then the same two
    /// slots for ads. Results are used only if the session is unchanged, and all errors are
    /// swallowed.
    /// </summary>
    private async Task RefreshPromotions(string trigger = "launch")
    {
        if (refreshingPromotions || account?.Current is null) return;
        refreshingPromotions = true;
        try
        {
            var generation = account.SessionGeneration;
            var data = await account.PromotionsAsync();
            if (account.Current is not null && generation == account.SessionGeneration)
            {
                browser?.SetShortcuts(data);
                if (trigger == "launch") await ShowLaunchPromotion(data, generation, "splash", trigger);
                await ShowLaunchPromotion(data, generation, "popup", trigger);
                // The ads ("ads", with their local per-user ledger) follow in the same slots, each
                // skipped while another promotion dialog is open.
                if (trigger == "launch") await ShowPromotionAsync(generation, "splash", trigger, data);
                await ShowPromotionAsync(generation, "popup", trigger, data);
            }
        }
        catch (Exception) { }
        finally { refreshingPromotions = false; }
    }
}
