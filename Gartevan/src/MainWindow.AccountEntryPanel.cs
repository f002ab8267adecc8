/*
 * Runs the account-entry panel of the main window: binding an email to the current ID, signing in
 * to an existing account, restoring a saved local session, or continuing on this device. The async
 * handlers change shared flags such as busy, loginMode, loadedRules, codeRequired and
 * checkingLocalAccount, and Refresh then redraws every control from those flags. After each await,
 * IsCurrentView and IsCurrentSession check that this panel and the session it captured are still
 * live. When the session has moved on, the panel clears owner.accountEntryRequested and navigates
 * to the Account route. On load it checks for a retained local session and then loads the binding
 * rules; on unload it cancels its lifetime token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;

namespace Gartevan;

public sealed partial class MainWindow
{
    private sealed partial class AccountBindingSession
    {
        /// <summary>
        /// Routes through owner.AccountAction with localLogin set to true rather than through
        /// RunAsync.
        /// </summary>
        internal async void DeviceContinue_Click(object sender, RoutedEventArgs e)
        {
            await owner.AccountAction(ContinueOnDeviceAsync, localLogin: true);
        }

        /// <summary>
        /// Both repository calls pass CancellationToken.None, so unloading the panel does not
        /// cancel them; either way the Windows machine fingerprint is sent.
        /// </summary>
        internal async Task ContinueOnDeviceAsync()
        {
            if (repository.DeviceRecoveryRequired)
            {
                // The generation is read before the confirmation dialog is awaited, so the
                // recovery call gets the generation that was current when the user was asked; if
                // the user declines, nothing else happens.
                var generation = repository.SessionGeneration;
                if (!await owner.ConfirmNewAccountRecovery()) return;
                await repository.ContinueWithNewAccountAsync(MachineFingerprint.ReadWindows(), generation, CancellationToken.None);
                return;
            }
            await repository.DeviceSignInAsync(MachineFingerprint.ReadWindows(), CancellationToken.None);
        }

        /// <summary>
        /// True only while the panel is open, its view number still matches
        /// owner.accountEntryVersion, the shell is on the Account route and owner.account is the
        /// same repository object this panel holds.
        /// </summary>
        internal bool IsCurrentView()
        {
            return !closed
                && owner.accountEntryVersion == view
                && owner.state.Route == ShellRoute.Account
                && ReferenceEquals(owner.account, repository);
        }

        /// <summary>
        /// Stricter than IsCurrentView: the repository generation must equal the captured session
        /// and no deletion may be pending. The current user's Uid must match original's Uid, and
        /// two nulls count as a match through the ?. operators.
        /// </summary>
        internal bool IsCurrentSession()
        {
            if (IsCurrentView() && repository != null && repository.SessionGeneration == session && !repository.HasPendingDeletion)
            {
                return repository.Current?.Uid == original?.Uid;
            }
            return false;
        }

        /// <summary>
        /// Every state change ends here, because each control's text, visibility and enabled state
        /// are computed from the fields rather than set one by one.
        /// </summary>
        internal void Refresh()
        {
            owner.UpdateSidebarAccountActions();
            // The login text for an unbound ID warns that signing in switches accounts. The bind
            // text states the 8–64 character password rule, which this method only displays.
            SetLocalText(explanation, loginMode
                ? unbound
                    ? "使用已绑定的邮箱和密码登录已有账号。登录会切换账号，当前 ID 的会员和订单不会自动转移。"
                    : "使用已绑定的邮箱和密码，登录原来的账号。"
                : "将邮箱绑定到上方当前 ID，保留会员、订单和免费试用状态。密码须为 8–64 位，包含字母和数字。");
            SetLocalPlaceholder(email, loginMode ? "输入已绑定的邮箱" : "输入要绑定到当前账号的邮箱");
            SetLocalHeader(password, loginMode ? "密码" : "设置登录密码");
            SetLocalContent(submit, busy ? "正在处理…" : loginMode ? "登录" : "绑定邮箱并保存账号", null, null);
            // In bind mode, Submit stays disabled until the rules have loaded, because only the
            // rules say whether a code field is needed.
            submit.IsEnabled = repository != null && !busy && !owner.accountBusy && (loginMode || loadedRules);
            // The Send button and the code box appear together, and only in bind mode once the
            // rules have loaded and require a code.
            send.Visibility = code.Visibility = !loginMode && loadedRules && codeRequired ? Visibility.Visible : Visibility.Collapsed;
            send.IsEnabled = !busy && !owner.accountBusy && loadedRules;
            forgot.Visibility = loginMode ? Visibility.Visible : Visibility.Collapsed;
            forgot.IsEnabled = repository != null && !busy && !owner.accountBusy;
            bindMode.IsEnabled = existingMode.IsEnabled = !busy && !owner.accountBusy;
            bindMode.Background = Brush(!loginMode ? "PriralorTint" : "PriralorSurface");
            existingMode.Background = Brush(loginMode ? "PriralorTint" : "PriralorSurface");
            email.IsEnabled = password.IsEnabled = code.IsEnabled = !busy && !owner.accountBusy;
            rulesRetry.IsEnabled = !busy && !owner.accountBusy && !rulesLoading;
            // Retry shows only in bind mode after a failed load that left loadedRules false.
            rulesRetry.Visibility = !loginMode && !loadedRules && rulesFailed ? Visibility.Visible : Visibility.Collapsed;
            // The restore and device buttons may be null, so each is updated only if present.
            if (restoreLocal != null)
            {
                restoreLocal.Visibility = localRestoreAvailable ? Visibility.Visible : Visibility.Collapsed;
                restoreLocal.IsEnabled = !busy && !owner.accountBusy && !checkingLocalAccount && localRestoreAvailable;
            }
            if (deviceLocal != null)
            {
                deviceLocal.IsEnabled = repository != null && !busy && !owner.accountBusy && !checkingLocalAccount;
            }
        }

        /// <summary>
        /// Mode changes are ignored while an action runs; switching clears the password, code and
        /// notice so that nothing typed for one mode carries into the other.
        /// </summary>
        internal void SetMode(bool login)
        {
            if (busy || owner.accountBusy) return;
            loginMode = login;
            password.Password = "";
            code.Text = "";
            SetUserText(notice, "");
            Refresh();
            email.Focus(FocusState.Programmatic);
            if (!loginMode && !loadedRules)
            {
                // The task is discarded; LoadRulesAsync catches its own errors inside its try
                // block.
                _ = LoadRulesAsync();
            }
        }

        internal void BindMode_Click(object sender, RoutedEventArgs e) => SetMode(false);

        internal void ExistingMode_Click(object sender, RoutedEventArgs e) => SetMode(true);

        /// <summary>
        /// Runs only for an unbound ID on a live session when no action or load is running.
        /// forcedCode, set by RunAsync after a server rejection, keeps codeRequired true even if
        /// the repository later answers false.
        /// </summary>
        internal async Task LoadRulesAsync()
        {
            if (!unbound || repository == null || !IsCurrentSession() || busy || rulesLoading) return;
            rulesLoading = true;
            rulesFailed = false;
            Refresh();
            try
            {
                var required = await repository.EmailBindCodeRequiredAsync(session, lifetime.Token);
                // If the session changed during the await, the answer is dropped and the finally
                // block leaves the panel.
                if (!IsCurrentSession()) return;
                codeRequired = required || forcedCode;
                loadedRules = true;
                if (!loginMode)
                {
                    SetUserText(notice, "");
                }
            }
            catch (Exception error)
            {
                // On a live session the failure just enables Retry. If only the view is still
                // current, the error goes to the shell's account notice, because the finally block
                // navigates away.
                if (IsCurrentSession())
                {
                    rulesFailed = true;
                    if (!loginMode)
                    {
                        SetLocalText(notice, "验证规则加载失败，请重试。");
                    }
                }
                else if (IsCurrentView())
                {
                    owner.SetLocalAccountNotice(AccountError(error), null, null);
                }
            }
            finally
            {
                rulesLoading = false;
                // A stale session leaves the entry panel, while a live one is only redrawn.
                if (IsCurrentView())
                {
                    if (!IsCurrentSession())
                    {
                        owner.accountEntryRequested = false;
                        owner.Navigate(ShellRoute.Account);
                    }
                    else
                    {
                        Refresh();
                    }
                }
            }
        }

        internal async void RulesRetry_Click(object sender, RoutedEventArgs e)
        {
            await LoadRulesAsync();
        }

        /// <summary>
        /// Needs the restore button to exist. While the check runs, checkingLocalAccount disables
        /// both the restore and device buttons.
        /// </summary>
        internal async Task CheckLocalAccountAsync()
        {
            if (restoreLocal == null || repository == null || !IsCurrentSession()) return;
            checkingLocalAccount = true;
            Refresh();
            try
            {
                var available = await repository.HasRetainedSessionAsync(lifetime.Token);
                if (!IsCurrentSession()) return;
                localRestoreAvailable = available;
                SetLocalText(localNotice, available
                    ? "这台电脑保存了账号登录信息。点击恢复无需填写邮箱，恢复成功后直接进入个人中心。"
                    : "这台电脑没有可恢复的登录信息。可不填邮箱以新账号继续使用；新账号不会继承原账号的会员和订单。已绑定邮箱的账号可在下方登录找回。");
            }
            catch (Exception)
            {
                // A read error still offers restore, so clicking it acts as the retry.
                if (IsCurrentSession())
                {
                    localRestoreAvailable = true;
                    SetLocalText(localNotice, "本机账号信息暂时无法读取，可点击恢复重试。");
                }
            }
            finally
            {
                checkingLocalAccount = false;
                if (IsCurrentView())
                {
                    Refresh();
                }
            }
        }

        internal async Task RunAsync(Func<Task> action, bool clearPassword = true)
        {
            // Only one account action may run at a time across the shell, because busy and
            // owner.accountBusy are set together and cleared together.
            if (busy || owner.accountBusy || !IsCurrentSession()) return;
            // Both flags are set before the first await and cleared together in finally, so a
            // second click during the action returns at the guard above.
            busy = true;
            owner.accountBusy = true;
            SetUserText(notice, "");
            Refresh();
            try
            {
                await action();
            }
            catch (Exception error)
            {
                if (IsCurrentView())
                {
                    // An ApiException with Code 3001 gets a fixed message pointing to the
                    // existing-account login; AccountSwitchUnavailableException shows its own
                    // message; anything else goes through AccountError.
                    SetLocalText(notice, error is ApiException { Code: 3001 }
                        ? "该邮箱已注册，请选择“登录已有账号”并输入原账号密码。当前账号未绑定此邮箱。"
                        : error is AccountSwitchUnavailableException unavailable
                            ? unavailable.Message
                            : AccountError(error));
                }
                // In bind mode, a Code 1002 error with Reason "required" forces the code step. It
                // sets forcedCode so that a later LoadRulesAsync cannot drop the requirement, and
                // it overwrites the notice set just above.
                if (IsCurrentSession() && !loginMode
                    && error is ApiException { Code: 1002, Reason: "required" })
                {
                    forcedCode = true;
                    codeRequired = true;
                    loadedRules = true;
                    SetLocalText(notice, "验证要求已更新，请发送并填写邮箱验证码后再绑定。");
                }
            }
            finally
            {
                // SendCode passes false so that requesting a code keeps the password the user
                // already typed.
                if (clearPassword)
                {
                    password.Password = "";
                }
                busy = false;
                owner.accountBusy = false;
                if (IsCurrentView())
                {
                    if (!IsCurrentSession())
                    {
                        // The panel notice is copied to the shell before navigating, so the
                        // message survives the panel being left.
                        owner.SetAccountNoticeFrom(notice);
                        owner.accountEntryRequested = false;
                        owner.Navigate(ShellRoute.Account);
                    }
                    else
                    {
                        Refresh();
                    }
                }
                // Called after every action, even when the view is no longer current.
                owner.refreshAccountEntry?.Invoke(null);
            }
        }

        internal async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            // The code button only does something in bind mode when the loaded rules require a
            // code.
            if (loginMode || !loadedRules || !codeRequired) return;
            await RunAsync(async () =>
            {
                await repository.SendBindEmailCodeAsync(email.Text.Trim(), session, lifetime.Token);
                if (IsCurrentView())
                {
                    SetLocalText(notice, "验证码已发送，请查看邮箱。");
                }
            }, false);
        }

        internal async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (!loginMode && !loadedRules) return;
            // The inputs are captured before RunAsync clears the notice and disables the fields;
            // submittedMode records loginMode at click time.
            var submission = new AccountSubmission
            {
                panel = this,
                address = email.Text.Trim(),
                enteredPassword = password.Password,
                submittedMode = loginMode
            };
            // An empty trimmed email or an empty password shows a prompt and starts no action.
            if (submission.address.Length == 0 || submission.enteredPassword.Length == 0)
            {
                SetLocalText(notice, "请输入邮箱和密码。");
                return;
            }
            await RunAsync(submission.SubmitAsync);
        }

        internal async void Forgot_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCurrentSession() || busy || owner.accountBusy) return;
            var address = email.Text.Trim();
            // For an unbound ID, the switch confirmation runs as an account action, and the reset
            // dialog opens only if it was approved and the session is still live.
            if (unbound)
            {
                var approval = new AccountSwitchApproval { panel = this, approved = false };
                await RunAsync(approval.ConfirmAsync);
                if (!approval.approved || !IsCurrentSession()) return;
            }
            await owner.ShowPasswordResetDialog(address);
            // After the dialog, the panel leaves only if owner still uses this repository, the
            // shell is on Account, and the repository is null or its generation has changed.
            if (ReferenceEquals(owner.account, repository)
                && (repository == null || repository.SessionGeneration != session)
                && owner.state.Route == ShellRoute.Account)
            {
                owner.accountEntryRequested = false;
                owner.Navigate(ShellRoute.Account);
            }
        }

        internal void LeaveAccountEntry()
        {
            owner.accountEntryRequested = false;
            owner.Navigate(ShellRoute.Account);
        }

        /// <summary>
        /// A null message only redraws. A message matching the owner's stored notice key is
        /// presented through the owner; any other message is set as plain text.
        /// </summary>
        internal void RefreshNotice(string message)
        {
            if (!IsCurrentView()) return;
            if (!IsCurrentSession())
            {
                owner.accountEntryRequested = false;
                owner.Navigate(ShellRoute.Account);
                return;
            }
            if (message != null)
            {
                if (owner.localAccountNotice?.Key == message)
                {
                    owner.PresentAccountNotice(notice);
                }
                else
                {
                    SetLocalText(notice, message);
                }
            }
            Refresh();
        }

        /// <summary>
        /// The two checks run one after the other, so the rules load only after the local-session
        /// check has finished.
        /// </summary>
        internal async void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
            await CheckLocalAccountAsync();
            await LoadRulesAsync();
        }

        internal void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            // The closed flag makes repeat calls do nothing and makes IsCurrentView false for any
            // await still pending.
            if (closed) return;
            closed = true;
            password.Password = "";
            // Cancelling before Dispose stops in-flight repository calls that were given
            // lifetime.Token.
            lifetime.Cancel();
            lifetime.Dispose();
        }
    }

    private sealed partial class AccountSubmission
    {
        /// <summary>
        /// Values copied from the panel when Submit is clicked; panel points back to the session
        /// that built them.
        /// </summary>
        public bool submittedMode;
        public string address;
        public string enteredPassword;
        public AccountBindingSession panel;
    }
}
