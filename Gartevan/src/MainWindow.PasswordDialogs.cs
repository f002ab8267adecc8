/*
 * Holds the state and handlers for two password dialogs: changing a password with the old one, and
 * resetting it with an emailed code. In both, a busy flag blocks cancel and close while a request
 * runs, the inputs are disabled during the request, and finally re-enables them. On success each
 * dialog hides only after finally has run, because OnClosing cancels any close while busy is set.
 * The change dialog keeps checking that it still owns window.operationsDialog for the same session
 * generation. The reset dialog tracks whether it is open and keeps a Stopwatch-based resend
 * deadline, which OnTick refreshes and LoadPolicyAsync sizes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Gartevan.Data.Network;
using Gartevan.Data.Repositories;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gartevan;
public sealed partial class MainWindow
{
    sealed class PasswordChangeDialog
    {
        public bool busy;
        public ContentDialog dialog = null!;
        public PasswordBox password = null!;
        public PasswordBox confirm = null!;
        public TextBlock notice = null!;
        public (Button Primary, Button Close) actions;
        public PasswordBox old = null!;
        public MainWindow window = null!;
        /// <summary>
        /// Session generation the dialog was opened for; it is checked by OperationAvailable and
        /// sent with the change request.
        /// </summary>
        public int generation;
        public StackPanel panel = null!;

        /// <summary>
        /// True while this dialog still holds the operations slot and the session it opened for
        /// is still current.
        /// </summary>
        internal bool OperationAvailable() => ReferenceEquals(window.operationsDialog, dialog) && window.account?.SessionGeneration == generation;

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            if (!busy) dialog.Hide();
        }

        /// <summary>
        /// Blocking the close while busy keeps the dialog from vanishing mid-request, including
        /// through Hide.
        /// </summary>
        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (busy) args.Cancel = true;
        }

        internal async void OnSave(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            // The mismatch is caught locally, and no request is sent.
            if (password.Password != confirm.Password)
            {
                SetLocalText(notice, "两次输入的新密码不一致。");
                return;
            }
            bool done = false;
            busy = true;
            actions.Primary.IsEnabled = actions.Close.IsEnabled = false;
            old.IsEnabled = password.IsEnabled = confirm.IsEnabled = false;
            try
            {
                try
                {
                    // Uses a default token, so the change cannot be cancelled from this dialog.
                    await window.account.ChangePasswordAsync(old.Password, password.Password, generation, default(CancellationToken));
                    old.Password = password.Password = confirm.Password = "";
                    // With no bound email, or once the slot is lost, the method returns without
                    // setting done. Finally then re-enables the controls, and the dialog stays
                    // open with cleared fields.
                    if (window.account.Current?.EmailBound != true || !OperationAvailable()) return;
                    window.SetLocalAccountNotice("密码已修改。如需下线其他设备，请打开设备管理。", null, null);
                    // Existing inputs stop taking clicks while the confirmation shows; they are
                    // restored only on the error path.
                    foreach (UIElement element in panel.Children) element.IsHitTestVisible = false;
                    ProgressRing progress = new() { IsActive = true, Width = 24, Height = 24, Foreground = Brush("PriralorClark"), HorizontalAlignment = HorizontalAlignment.Center };
                    panel.Children.Add(progress);
                    IdentityString success = new("密码已修改");
                    TextBlock result = LocalText("密码已修改", 16, "PriralorInk");
                    // When the localized text's Language property changes, that block is
                    // collapsed; if the dialog still owns the slot, a plain text built from
                    // success.Value is appended in its place.
                    _ = result.RegisterPropertyChangedCallback(TextBlock.LanguageProperty, (element, _) =>
                    {
                    if (OperationAvailable()) panel.Children.Add(Text(success.Value, 16, "PriralorInk"));
                    ((TextBlock)element).Visibility = Visibility.Collapsed;
                    });
                    panel.Children.Add(result);
                    // Keeps the confirmation on screen for 800 ms before done lets the dialog
                    // hide.
                    await Task.Delay(800);
                    done = true;
                    }
                    catch (Exception error)
                    {
                    // All three fields are cleared on failure too; the notice and hit-testing are
                    // updated only while the dialog still owns the slot.
                    old.Password = password.Password = confirm.Password = "";
                    if (!OperationAvailable()) return;
                    SetLocalText(notice, AccountError(error));
                    foreach (UIElement element in panel.Children) element.IsHitTestVisible = true;
                    }
            }
            finally
            {
                busy = false;
                actions.Primary.IsEnabled = actions.Close.IsEnabled = true;
                old.IsEnabled = password.IsEnabled = confirm.IsEnabled = true;
            }
            // Hiding comes after finally has reset busy, because OnClosing would cancel a close
            // made while busy.
            if (done) dialog.Hide();
        }
    }

    sealed class PasswordResetDialog
    {
        /// <summary>
        /// Stopwatch timestamp before which resending is blocked; zero or any past value allows
        /// sending.
        /// </summary>
        public long until;
        public Button send = null!;
        /// <summary>
        /// Keeps the send button disabled until LoadPolicyAsync finishes.
        /// </summary>
        public bool policyLoading;
        public bool busy;
        public MainWindow window = null!;
        public int generation;
        public CancellationTokenSource policyLifetime = null!;
        /// <summary>
        /// Resend cooldown in seconds; it keeps its previous value if loading the policy fails.
        /// </summary>
        public int interval;
        /// <summary>
        /// Guards UI updates that arrive after the dialog has closed.
        /// </summary>
        public bool open;
        public ContentDialog dialog = null!;
        public (Button Primary, Button Close) actions;
        public TextBox email = null!;
        public TextBlock notice = null!;
        public PasswordBox password = null!;
        public PasswordBox confirm = null!;
        public TextBox code = null!;

        internal void UpdateSendButton()
        {
            // Rounds the remaining time up. For example, 2.3 s left shows 3, while a deadline 0.5
            // s in the past gives ceil(-0.5), which is 0 and enables sending.
            int seconds = (int)Math.Ceiling((double)(until - Stopwatch.GetTimestamp()) / Stopwatch.Frequency);
            // The string is not interpolated; the seconds value travels separately in values.
            string text = policyLoading ? "正在准备…" : seconds > 0 ? "{seconds} 秒后重发" : "发送验证码";
            Dictionary<string, string>? values = seconds <= 0 ? null : new Dictionary<string, string> { { "seconds", seconds.ToString(CultureInfo.InvariantCulture) } };
            SetLocalContent(send, text, values, null);
            send.IsEnabled = !policyLoading && !busy && !(seconds > 0);
        }

        /// <summary>
        /// Any failure is swallowed. Finally always clears policyLoading and refreshes the button
        /// while the dialog is open.
        /// </summary>
        internal async Task LoadPolicyAsync()
        {
            try
            {
                interval = await window.account.VerificationResendIntervalAsync(generation, policyLifetime.Token);
            }
            catch (Exception)
            {
            }
            finally
            {
                policyLoading = false;
                if (open) UpdateSendButton();
            }
        }

        internal void OnTick(object sender, object e)
        {
            UpdateSendButton();
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            if (!busy) dialog.Hide();
        }

        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (busy) args.Cancel = true;
        }

        internal async void OnSendCode(object sender, RoutedEventArgs e)
        {
            // Repeats the button's enable rules, so a late click during a cooldown does nothing.
            if (busy || policyLoading || Stopwatch.GetTimestamp() < until) return;
            busy = true;
            // Called after busy is set, so the send button greys out during the request.
            UpdateSendButton();
            actions.Primary.IsEnabled = actions.Close.IsEnabled = false;
            email.IsEnabled = false;
            try
            {
                await window.account.RequestPasswordResetAsync(email.Text.Trim(), generation, default(CancellationToken));
                if (open)
                {
                    // The cooldown starts only after a successful send. For example, an interval
                    // of 60 with a frequency of 10,000,000 sets until to now plus 600,000,000
                    // ticks.
                    until = Stopwatch.GetTimestamp() + interval * Stopwatch.Frequency;
                    SetLocalText(notice, "如果该邮箱已验证，您会收到验证码。请查看邮箱或联系客服。");
                }
            }
            catch (Exception error)
            {
                if (open)
                {
                    // An API error with code 2011 and a RetryAfterSeconds value sets the cooldown
                    // from the server's delay; other errors leave until unchanged.
                    if (error is ApiException api && api.Code == 2011 && api.RetryAfterSeconds is int retry)
                        until = Stopwatch.GetTimestamp() + retry * Stopwatch.Frequency;
                    SetLocalText(notice, AccountError(error));
                }
            }
            finally
            {
                busy = false;
                if (open)
                {
                    email.IsEnabled = true;
                    actions.Primary.IsEnabled = actions.Close.IsEnabled = true;
                    UpdateSendButton();
                }
            }
        }

        /// <summary>
        /// Local checks run first and send nothing when they fail.
        /// </summary>
        internal async void OnConfirm(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            if (password.Password != confirm.Password)
            {
                SetLocalText(notice, "两次输入的新密码不一致。");
                return;
            }
            if (!AccountRepository.IsValidPasswordResetInput(email.Text.Trim(), code.Text.Trim(), password.Password))
            {
                SetLocalText(notice, "请填写有效邮箱、6 位数字验证码和符合规则的新密码。");
                return;
            }
            bool done = false;
            busy = true;
            // Disables the send button for the whole of the confirm request.
            UpdateSendButton();
            actions.Primary.IsEnabled = actions.Close.IsEnabled = false;
            email.IsEnabled = code.IsEnabled = password.IsEnabled = confirm.IsEnabled = false;
            try
            {
                try
                {
                    // These guard exceptions go through the same catch, so they show in the notice
                    // through AccountError.
                    if (window.account.SessionGeneration != generation) throw new InvalidOperationException("Account changed.");
                    if (window.vpn.Busy) throw new InvalidOperationException("VPN operation in progress.");
                    // A connected VPN is disconnected before the reset request is sent.
                    if (window.vpn.Connected) await window.vpn.DisconnectAsync();
                    await window.account.ConfirmPasswordResetAsync(email.Text.Trim(), code.Text.Trim(), password.Password, generation, default(CancellationToken));
                    password.Password = confirm.Password = code.Text = "";
                    window.SetLocalAccountNotice("密码已重置，其他设备已下线。", null, null);
                    done = true;
                }
                catch (Exception error)
                {
                    // On failure only the passwords are cleared; the email and code are kept for
                    // another try.
                    password.Password = confirm.Password = "";
                    if (open) SetLocalText(notice, AccountError(error));
                }
            }
            finally
            {
                busy = false;
                if (open)
                {
                    email.IsEnabled = code.IsEnabled = password.IsEnabled = confirm.IsEnabled = true;
                    actions.Primary.IsEnabled = actions.Close.IsEnabled = true;
                    UpdateSendButton();
                }
            }
            // Hides after busy is reset, for the same reason as in the change dialog.
            if (done) dialog.Hide();
        }
    }
}
