/*
 * Builds the main window's account area: the sign-in and binding card, a confirmation before
 * replacing a device account, the reset-password and security dialogs, the devices page, and small
 * navigation helpers. The card, the reset dialog and the devices page keep their state and
 * handlers in helper objects (AccountBindingSession, PasswordResetDialog, DevicesPageState); the
 * methods here build the controls and wire them to those objects. The confirmation, reset and
 * security dialogs share the operationsDialog field as a one-at-a-time guard. Each sets it before
 * showing and clears it in finally only if it still points to its own dialog, so a dialog that
 * replaced it keeps its slot. The security dialog records the repository's SessionGeneration
 * before awaiting and checks it afterwards, so a chosen step does not run for a session that
 * changed in between.
 */
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace Gartevan;

/// <summary>
/// Builders of the account entry card, the password-reset, new-account and security dialogs, the
/// devices page, and the account page's small navigation members.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Expression-bodied, so each read returns the current accountClient rather than a value
    /// captured once.
    /// </summary>
    private ApiClient? client => accountClient;

    /// <summary>
    /// The sign-in card. With no profile it offers restoring the saved session, continuing on this
    /// device without an email, and logging in; with an unbound profile it also offers binding an
    /// email to the current ID.
    /// </summary>
    private Border AccountEntryCard(UserProfile? user)
    {
        // unbound is true only for a non-null profile whose EmailBound is false; with user null it
        // is false, so a signed-out card gets no bind and existing-account mode buttons. view and
        // session record the entry-card version and session generation at build time, with 0
        // standing for no repository.
        var panel = new AccountBindingSession
        {
            owner = this,
            repository = account!,
            view = accountEntryVersion,
            session = account?.SessionGeneration ?? 0,
            original = user!,
            unbound = user is { EmailBound: false },
            loginMode = true,
            lifetime = new CancellationTokenSource(),
            explanation = Text("", 14, "PriralorSecondary"),
            email = new TextBox { MaxLength = 254 },
            password = new PasswordBox { MaxLength = 128 },
            code = new TextBox { MaxLength = 6 },
            submit = new Button { HorizontalAlignment = HorizontalAlignment.Stretch },
            send = new Button(),
            forgot = new Button(),
            bindMode = new Button(),
            existingMode = new Button(),
            rulesRetry = new Button(),
            notice = Text("", 14, "PriralorSecondary"),
        };
        SetLocalHeader(panel.email, "邮箱");
        SetLocalHeader(panel.code, "邮箱验证码");
        SetLocalContent(panel.send, "发送验证码");
        SetLocalContent(panel.forgot, "忘记密码？");
        SetLocalContent(panel.bindMode, "绑定邮箱");
        SetLocalContent(panel.existingMode, "登录已有账号");
        SetLocalContent(panel.rulesRetry, "重新加载验证规则");
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(LocalText(user is null ? "登录账号" : "账号登录与绑定", 22, "PriralorInk"));
        if (user is not null)
        {
            body.Children.Add(LocalTemplate("当前 ID：{id}", "id", user.DisplayId ?? user.Uid, 14, "PriralorSecondary"));
        }
        // Only an unbound signed-in profile has a choice between binding an email and logging into
        // another account, so only it shows the two mode buttons.
        if (panel.unbound)
        {
            var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            modes.Children.Add(panel.bindMode);
            modes.Children.Add(panel.existingMode);
            body.Children.Add(modes);
        }
        body.Children.Add(panel.explanation);
        if (user is null)
        {
            // Only a signed-out card offers the local ways in: restoring the saved session, or a
            // device account that needs no email.
            panel.localNotice = Text("", 14, "PriralorSecondary");
            // The restore button starts collapsed and stays hidden until other code changes its
            // Visibility; its click runs the restore through panel.RunAsync rather than calling it
            // directly.
            panel.restoreLocal = new Button { Visibility = Visibility.Collapsed };
            panel.deviceLocal = new Button();
            SetLocalContent(panel.restoreLocal, "恢复本机账号");
            SetLocalContent(panel.deviceLocal, "无需邮箱，继续使用");
            panel.restoreLocal.Click += async (_, _) => await panel.RunAsync(panel.RestoreRetainedSessionAsync);
            panel.deviceLocal.Click += panel.DeviceContinue_Click;
            body.Children.Add(panel.localNotice);
            body.Children.Add(panel.restoreLocal);
            body.Children.Add(panel.deviceLocal);
        }
        // The array fixes the visual order of the shared fields: email, password, send, code,
        // rules retry, submit, forgot, then the notice line.
        foreach (var element in new UIElement[] { panel.email, panel.password, panel.send, panel.code, panel.rulesRetry, panel.submit, panel.forgot, panel.notice })
        {
            body.Children.Add(element);
        }
        if (user is not null)
        {
            var back = LocalBusinessButton("返回个人中心", panel.LeaveAccountEntry);
            body.Children.Add(back);
        }
        // A pending accountNotice is shown in this card's own notice text as soon as the card is
        // built.
        if (accountNotice is not null) PresentAccountNotice(panel.notice);
        panel.bindMode.Click += panel.BindMode_Click;
        panel.existingMode.Click += panel.ExistingMode_Click;
        panel.send.Click += panel.SendCode_Click;
        panel.submit.Click += panel.Submit_Click;
        panel.forgot.Click += panel.Forgot_Click;
        panel.rulesRetry.Click += panel.RulesRetry_Click;
        var card = new Border { Child = body, Background = Brush("PriralorSurface"), CornerRadius = new(24), Padding = new(28) };
        // Loaded and Unloaded tie the session's handlers to the card's presence in the visual
        // tree.
        card.Loaded += panel.Panel_Loaded;
        card.Unloaded += panel.Panel_Unloaded;
        // The window keeps only the newest card and its RefreshNotice callback, so building
        // another card replaces the references to the older one.
        accountEntryCard = card;
        refreshAccountEntry = panel.RefreshNotice;
        return card;
    }

    /// <summary>
    /// Asks before a device continue replaces a device account that cannot be recovered. True only
    /// for the primary choice; refused while another dialog is open.
    /// </summary>
    private async Task<bool> ConfirmNewAccountRecovery()
    {
        // Any open operations, trial, promotion or checkout dialog makes this return false, which
        // a caller cannot tell apart from choosing the close button.
        if (operationsDialog is not null || trialDialogOpen || promotionDialogOpen || checkoutDialogOpen)
        {
            return false;
        }
        var panel = new StackPanel { MaxWidth = 360, Spacing = 14, Padding = new Thickness(28) };
        panel.Children.Add(LocalText("以新账号继续？", 22, "PriralorInk"));
        panel.Children.Add(LocalText("这台电脑原来的本机账号无法恢复。以新账号继续后，新账号不会继承原账号的会员、订单和数据。已绑定邮箱的账号可以返回后用邮箱登录找回。", 14, "PriralorSecondary"));
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "以新账号继续？",
            Content = panel,
            PrimaryButtonText = "以新账号继续",
            CloseButtonText = "返回",
        };
        SetLocalDialogTitle(dialog, "以新账号继续？");
        SetLocalDialogPrimary(dialog, "以新账号继续");
        SetLocalDialogClose(dialog, "返回");
        FinishDesignDialog(dialog, panel);
        // While registered here, other dialogs that check operationsDialog refuse to open; finally
        // clears it only if no other dialog has taken the slot.
        operationsDialog = dialog;
        try
        {
            // IsDesignPrimary turns the dialog result into true only for the primary button;
            // closing or dismissing gives false.
            return IsDesignPrimary(dialog, await ShowAccountDialogAsync(dialog));
        }
        finally
        {
            if (ReferenceEquals(operationsDialog, dialog)) operationsDialog = null;
        }
    }

    /// <summary>
    /// Builds the reset-password dialog on PasswordResetDialog's state and handlers, with the email
    /// prefilled; the resend interval loads while the dialog is open.
    /// </summary>
    private async Task ShowPasswordResetDialog(string email)
    {
        // Without a repository, or while another dialog is open, the call returns without showing
        // anything.
        if (account is null || operationsDialog is not null || trialDialogOpen || promotionDialogOpen || checkoutDialogOpen) return;
        var body = new StackPanel { MaxWidth = 400, Spacing = 12, Padding = new Thickness(28) };
        // The generation is captured for the dialog's own handlers to compare against; interval
        // starts at 60 and policyLoading stays true until LoadPolicyAsync finishes.
        var reset = new PasswordResetDialog
        {
            window = this,
            generation = account.SessionGeneration,
            interval = 60,
            policyLoading = true,
            policyLifetime = new CancellationTokenSource(),
            open = true,
            email = new TextBox { Text = email, MaxLength = 254 },
            code = new TextBox { MaxLength = 6 },
            password = new PasswordBox { MaxLength = 128 },
            confirm = new PasswordBox { MaxLength = 128 },
            notice = LocalText("输入已验证的邮箱，发送验证码后设置新密码。密码须为 8–64 位，包含字母和数字。", 14, "PriralorSecondary"),
            send = new Button(),
        };
        SetLocalHeader(reset.email, "邮箱");
        SetLocalHeader(reset.code, "邮箱验证码");
        SetLocalHeader(reset.password, "新密码");
        SetLocalHeader(reset.confirm, "确认新密码");
        body.Children.Add(LocalText("重置密码", 22, "PriralorInk"));
        foreach (var element in new UIElement[] { reset.notice, reset.email, reset.send, reset.code, reset.password, reset.confirm })
        {
            body.Children.Add(element);
        }
        reset.dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "重置密码",
            Content = body,
            PrimaryButtonText = "重置密码",
            CloseButtonText = "取消",
        };
        SetLocalDialogTitle(reset.dialog, "重置密码");
        // The Primary and Close buttons returned by FinishDesignDialog are relabeled and wired
        // here instead of relying on the dialog's built-in button texts.
        reset.actions = FinishDesignDialog(reset.dialog, body, false, true);
        SetLocalContent(reset.actions.Primary, "重置密码");
        SetLocalContent(reset.actions.Close, "取消");
        // The timer ticks once a second into OnTick while the dialog is shown and is stopped in
        // finally.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += reset.OnTick;
        reset.send.Click += reset.OnSendCode;
        reset.actions.Primary.Click += reset.OnConfirm;
        reset.actions.Close.Click += reset.OnCancel;
        reset.dialog.Closing += reset.OnClosing;
        // UpdateSendButton runs once before the first tick so the send button starts in a
        // consistent state.
        reset.UpdateSendButton();
        timer.Start();
        // The policy load is not awaited; cancelling policyLifetime when the dialog closes stops
        // it.
        _ = reset.LoadPolicyAsync();
        operationsDialog = reset.dialog;
        try { await ShowAccountDialogAsync(reset.dialog); }
        finally
        {
            // Cleanup order matters: open goes false before the token is cancelled, so handlers
            // still running see a closed dialog, and both password boxes are emptied so typed
            // passwords do not remain in the controls.
            reset.open = false;
            timer.Stop();
            reset.policyLifetime.Cancel();
            reset.policyLifetime.Dispose();
            reset.password.Password = reset.confirm.Password = "";
            if (ReferenceEquals(operationsDialog, reset.dialog)) operationsDialog = null;
        }
    }

    /// <summary>
    /// "账号与安全": the email, then password change (or binding when unbound), the signed-in
    /// devices and account deletion. WinUI shows one dialog at a time, so the chosen step opens
    /// after this dialog has closed, and only for the same session.
    /// </summary>
    private async Task ShowAccountSecurityDialog()
    {
        var user = account?.Current;
        // Also refused while accountBusy is set.
        if (user is null || accountBusy || operationsDialog is not null) return;
        var repository = account!;
        var generation = repository.SessionGeneration;
        // next holds the action behind the button the user picked; it stays null if the dialog is
        // simply closed.
        Func<Task>? next = null;
        var body = new StackPanel { MaxWidth = 400, Spacing = 12, Padding = new Thickness(28) };
        body.Children.Add(LocalText("账号与安全", 22, "PriralorInk"));
        body.Children.Add(user.Email is null
            ? LocalText("尚未绑定邮箱", 14, "PriralorSecondary")
            : LocalTemplate("邮箱：{email}", "email", user.Email, 14, "PriralorSecondary"));
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "账号与安全", Content = body, CloseButtonText = "关闭" };
        // Each button only records its action and hides the dialog; the action runs after
        // ShowAccountDialogAsync has returned, because only one ContentDialog can be open at a
        // time.
        void Step(string key, Func<Task> open) => body.Children.Add(LocalBusinessButton(key, () => { next = open; dialog.Hide(); }));
        // Exactly one of the two steps is offered, depending on EmailBound.
        if (user.EmailBound) Step("修改密码", ShowChangePasswordAsync);
        else Step("绑定邮箱", ShowBindEmailDialog);
        Step("已登录设备", () => ShowDevicesAsync(true));
        Step("删除账号", ShowDeleteAccountDialogAsync);
        SetLocalDialogTitle(dialog, "账号与安全");
        SetLocalDialogClose(dialog, "关闭");
        FinishDesignDialog(dialog, body);
        operationsDialog = dialog;
        try { await ShowAccountDialogAsync(dialog); }
        finally
        {
            if (ReferenceEquals(operationsDialog, dialog)) operationsDialog = null;
        }
        // Example: if the user signs out or switches account while the dialog is open,
        // SessionGeneration or the Uid differs and the chosen step is skipped. The repository
        // object must also be the same one.
        if (next is not null && ReferenceEquals(account, repository) && repository.SessionGeneration == generation
            && repository.Current?.Uid == user.Uid)
        {
            await next();
        }
    }

    /// <summary>
    /// Navigates to the Devices route, whereas Invite calls ShowDevicesAsync with false and the
    /// security dialog calls it with true.
    /// </summary>
    private Task ShowDevices()
    {
        Navigate(ShellRoute.Devices);
        return Task.CompletedTask;
    }

    private Task Invite() => ShowDevicesAsync(false);

    /// <summary>
    /// membershipTier is set before navigating so the Membership route opens with that tier already
    /// chosen.
    /// </summary>
    private Task Upgrade()
    {
        membershipTier = "platinum";
        Navigate(ShellRoute.Membership);
        return Task.CompletedTask;
    }

    private Task Messages()
    {
        Navigate(ShellRoute.Messages);
        return Task.CompletedTask;
    }

    private Task Support()
    {
        Navigate(ShellRoute.Support);
        return Task.CompletedTask;
    }

    private Task SettingsFromAccount()
    {
        Navigate(ShellRoute.Settings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows fixed title and body text through ShowAccountInfo.
    /// </summary>
    private Task ShowAccountAbout() => ShowAccountInfo("关于 PRIRALOR", "PRIRALOR 浏览器\n官网：browser-home.example\n账号权益在 Android、Mac、Windows、iOS 通用。");

    /// <summary>
    /// Runs synchronously and returns a completed task so it can be awaited like the other actions
    /// here.
    /// </summary>
    private static Task CopyToClipboardAsync(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The Devices route: the signed-in devices with the limit, revoking one or all others, on
    /// DevicesPageState's members. Loading starts at once and is dropped if the scope goes stale.
    /// </summary>
    private UIElement DevicesPage()
    {
        // The scope captures the current Uid ("" when signed out), the session generation (0
        // without a repository) and operationsViewGeneration, so loads started for this page can
        // be recognized as stale later.
        var page = new DevicesPageState
        {
            owner = this,
            scope = new OperationsScope(account?.Current?.Uid ?? "", account?.SessionGeneration ?? 0, operationsViewGeneration),
            quota = new StackPanel { Spacing = 8 },
            controls = new OperationsStack { Orientation = Orientation.Horizontal, Spacing = 8 },
            list = new OperationsStack(),
            notice = Text("", 14, "BydSecondary"),
        };
        var refresh = new Button();
        SetLocalContent(refresh, "刷新");
        refresh.Click += page.OnRefreshAccountDevicesClick;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(refresh);
        actions.Children.Add(page.controls);
        var body = new StackPanel { Spacing = 16, MaxWidth = 720, Padding = new Thickness(24) };
        body.Children.Add(LocalText("设备管理", 24, "BydInk"));
        body.Children.Add(Card(page.quota));
        body.Children.Add(page.notice);
        body.Children.Add(actions);
        body.Children.Add(Card(page.list));
        // Loading starts before the page is returned and attached, so results may arrive before
        // the controls are shown.
        page.StartLoadAccountDevices();
        return new ScrollViewer { Content = body };
    }
}
