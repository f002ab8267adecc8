/*
 * Shows account-related modal dialogs on the main window: a devices (or invite) overview loaded
 * from the account repository, a password-change form, and a shared helper that displays any
 * account dialog. Both dialog methods register their dialog in operationsDialog while it is open,
 * and clear it only if they still own it. Both show their dialog through ShowAccountDialogAsync,
 * which applies the dialog theme and keeps clientModalCount raised while the dialog is up. The
 * overview dialog is shown first and filled in when the repository call returns, and results are
 * written only if the session, user and view it started with are still current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Foundation;
using Windows.System;
using Windows.Graphics;
using Windows.Graphics.Capture;
using WinRT;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Passing false hands off to the invite overview dialog and returns; true shows the devices
    /// list built below.
    /// </summary>
    private async Task ShowDevicesAsync(bool devices)
    {
        if (!devices)
        {
            await ShowInviteOverviewDialog();
            return;
        }
        AccountRepository? repository = account;
        UserProfile? user = repository?.Current;
        // Refuses to open while no user is signed in, an account action is running, or an
        // operations, sidebar account, promotion, trial or checkout dialog is already up.
        if (repository == null || user == null || accountBusy || operationsDialog != null || sidebarAccountDialogOpen || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen) return;
        string uid = user.Uid;
        // The uid and both generation counters are captured here so OperationAvailable can later
        // tell whether the sign-in or the view changed while the request was in flight.
        long generation = repository.SessionGeneration;
        long view = operationsViewGeneration;
        using var lifetime = new CancellationTokenSource();
        bool closed = false;
        StackPanel panel = new() { Spacing = 12 };
        TextBlock status = LocalText("正在读取", 14, "PriralorInk");
        panel.Children.Add(status);
        ContentDialog dialog = new() { XamlRoot = Root.XamlRoot, Content = new ScrollViewer { Content = panel, MaxHeight = 400 } };
        SetLocalDialogTitle(dialog, devices ? "设备管理" : "邀请好友", null);
        SetLocalDialogClose(dialog, "关闭");
        operationsDialog = dialog;
        // Polls every 100 ms: once this dialog is closed or another dialog has taken the
        // operationsDialog slot, the pending request is cancelled and polling stops.
        DispatcherTimer ownerTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        // Publishes this dialog with a callback that cancels its request, so the request can be
        // cancelled through operationsInvalidation as well.
        operationsInvalidation = (dialog, () => lifetime.Cancel());
        dialog.Closing += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            ownerTimer.Stop();
            // Clears the shared slot only if it still points at this dialog, so a newer dialog
            // that replaced it stays registered.
            if (operationsDialog == dialog) operationsDialog = null;
        };
        ownerTimer.Tick += (_, _) =>
        {
            if (closed || (operationsDialog != null && operationsDialog != dialog))
            {
                lifetime.Cancel();
                ownerTimer.Stop();
            }
        };
        ownerTimer.Start();

        // Every check must hold before the panel is touched; for example, if the user signed out
        // and back in, SessionGeneration differs and the late result is dropped.
        bool OperationAvailable() => !closed && !lifetime.IsCancellationRequested && ReferenceEquals(account, repository) && repository.SessionGeneration == generation && repository.Current?.Uid == uid && operationsViewGeneration == view;

        void ReleaseOperations()
        {
            lifetime.Cancel();
            ownerTimer.Stop();
            if (operationsDialog == dialog) operationsDialog = null;
        }

        try
        {
            // Started without awaiting, so the dialog is visible with the loading text while the
            // overview request runs.
            Task<ContentDialogResult> shown = ShowAccountDialogAsync(dialog);
            try
            {
                JsonElement data = await repository.AccountOverviewAsync(devices, lifetime.Token);
                if (OperationAvailable())
                {
                    panel.Children.Clear();
                    if (devices)
                    {
                        // InvariantCulture keeps the limit's digits independent of the user's
                        // locale, so a limit of 3 always renders as "3".
                        panel.Children.Add(LocalTemplate("同时登录上限：{count} 台", "count", data.GetProperty("device_limit").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture), 14, "PriralorInk"));
                        foreach (JsonElement item in data.GetProperty("devices").EnumerateArray())
                        {
                            // Entries without a string model fall back to a generic localised
                            // label, so every device still gets a line.
                            panel.Children.Add(item.TryGetProperty("model", out JsonElement model) && model.ValueKind == JsonValueKind.String && model.GetString() is string modelName
                                ? Text(modelName, 14, "PriralorInk")
                                : LocalText("设备", 14, "PriralorInk"));
                        }
                    }
                    else
                    {
                        string inviteCode = data.GetProperty("code").GetString()!;
                        panel.Children.Add(LocalTemplate("我的邀请码：{code}", "code", inviteCode, 16, "PriralorInk"));
                        panel.Children.Add(LocalTemplate(data.TryGetProperty("count_capped", out JsonElement capped) && capped.ValueKind == JsonValueKind.True ? "已邀请 {count}+ 人" : "已邀请 {count} 人", "count", data.GetProperty("invited_count").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture), 14, "PriralorInk"));
                        Button copy = new(); SetLocalContent(copy, "复制邀请码", null, null);
                        copy.Click += (_, _) => _ = CopyToClipboardAsync(inviteCode);
                        panel.Children.Add(copy);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (OperationAvailable())
                {
                    panel.Children.Clear();
                    // The status block that held the loading text is reused to show the error
                    // message.
                    SetLocalText(status, AccountError(exception));
                    panel.Children.Add(status);
                }
            }
            // Waits for the user to close the dialog; the finally then stops the timer and cancels
            // the request even if showing or loading threw.
            await shown;
        }
        finally
        {
            ReleaseOperations();
        }
    }

    private async Task ShowChangePasswordAsync()
    {
        // Only signed-in accounts with a bound email can open this form, and not while another
        // account action is running.
        if (account?.Current?.EmailBound != true || accountBusy) return;
        // Handed to the dialog state so the change can be checked against the session it was
        // started under.
        int generation = account.SessionGeneration;
        StackPanel panel = new() { Spacing = 14, MaxWidth = 440, Padding = new Thickness(28) };
        panel.Children.Add(LocalText("修改密码", 22, "PriralorInk"));
        TextBlock notice = LocalText("新密码为 8–64 个字符，须含英文字母和数字。修改后本机与其他设备保持登录。", 14, "PriralorSecondary");
        PasswordBox oldPassword = new() { Header = "当前密码", MaxLength = 128 };
        PasswordBox password = new() { Header = "新密码", MaxLength = 128 };
        PasswordBox confirm = new() { Header = "确认新密码", MaxLength = 128 };
        SetLocalHeader(oldPassword, "当前密码"); SetLocalHeader(password, "新密码"); SetLocalHeader(confirm, "确认新密码");
        foreach (UIElement element in new UIElement[] { notice, oldPassword, password, confirm }) panel.Children.Add(element);
        ContentDialog dialog = new() { XamlRoot = Root.XamlRoot, Title = "修改密码", Content = panel, PrimaryButtonText = "确认修改", CloseButtonText = "取消" };
        (Button Primary, Button Close) actions = FinishDesignDialog(dialog, panel, false, true);
        SetLocalContent(actions.Primary, "确认修改", null, null);
        SetLocalContent(actions.Close, "取消", null, null);
        // The dialog state carries the handlers: a local mismatch check, the generation-guarded
        // change, the success notice, and refusing to close while the request runs.
        PasswordChangeDialog change = new() { window = this, dialog = dialog, panel = panel, old = oldPassword, password = password, confirm = confirm, notice = notice, actions = actions, generation = generation };
        actions.Close.Click += change.OnCancel;
        dialog.Closing += change.OnClosing;
        actions.Primary.Click += change.OnSave;
        operationsDialog = dialog;
        try { await ShowAccountDialogAsync(dialog); }
        finally
        {
            // Wipes all three password boxes once the dialog is gone, whether it closed normally
            // or threw.
            password.Password = confirm.Password = oldPassword.Password = "";
            if (operationsDialog == dialog) operationsDialog = null;
        }
        // If the account page is still the current route, navigating to it again rebuilds it after
        // the dialog closes.
        if (state.Route == ShellRoute.Account) Navigate(ShellRoute.Account);
    }

    private async Task<ContentDialogResult> ShowAccountDialogAsync(ContentDialog dialog, bool accountPlacement = false)
    {
        ApplyDesignDialogTheme(dialog);
        // A dialog built without a XamlRoot is shown on the window's; ShowAsync throws without one.
        dialog.XamlRoot ??= Root.XamlRoot;
        // hotkeyGeneration is bumped before the try and never restored, while clientModalCount
        // stays raised only until the dialog returns or throws.
        hotkeyGeneration++; clientModalCount++; try
        {
            // Leaves browser video picture-in-picture before any account dialog appears.
            browser?.ExitVideoPictureInPicture(true);
            if (!accountPlacement) return await dialog.ShowAsync();
            // Account placement centres the dialog inside AccountDialogHost, shows it in place,
            // and turns on hit testing for the host while it is there.
            dialog.XamlRoot = Root.XamlRoot; dialog.HorizontalAlignment = HorizontalAlignment.Center; dialog.VerticalAlignment = VerticalAlignment.Center; AccountDialogHost.Children.Add(dialog); AccountDialogHost.IsHitTestVisible = true;
            try { return await dialog.ShowAsync(ContentDialogPlacement.InPlace); }
            finally { _ = AccountDialogHost.Children.Remove(dialog); AccountDialogHost.IsHitTestVisible = AccountDialogHost.Children.Count != 0; }
        }
        finally { clientModalCount--; }
    }
}
