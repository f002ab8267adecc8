/*
 * Runs a modal payment dialog for a member order and supplies a gate that holds VPN and account
 * maintenance locks while an app update installs. ShowMemberPayment builds the dialog, and a
 * one-second timer redraws the countdown and buttons. The same timer calls PullAsync to re-fetch
 * the order once three seconds have passed since the last fetch, and PullAsync also serves the
 * cancel and refresh buttons. The local flags working and closed keep fetches from overlapping and
 * stop UI updates once the dialog closes. A session generation check hides the dialog whenever the
 * repository's session no longer matches. AppUpdateGate takes the connection lock, then the
 * account lock, confirms the VPN is disconnected, and returns a Scope that releases both.
 */
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;
using Gartevan.Presentation;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Text;
using WinRT;
using WinRT.Interop;

namespace Gartevan
{
    public sealed partial class MainWindow : Window, IComponentConnector
    {
        private sealed partial record PictureWindowLayout;

        /// <summary>
        /// Pairs a message key with optional plain template arguments and optional arguments that
        /// are themselves localized.
        /// </summary>
        private sealed record BusinessNotice(
            string Key,
            IReadOnlyDictionary<string, string>? Arguments = null,
            IReadOnlyDictionary<string, string>? LocalizedArguments = null);

        private sealed record PromotionStamp(string Day, int Count, DateTimeOffset Last);
        /// <summary>
        /// Completes only after the dialog closes, because it awaits ShowAccountDialogAsync. With
        /// no account it returns without showing anything. The generation ties every request to the
        /// session that created the order, and body is the caller's panel that receives the status,
        /// notice, card and buttons.
        /// </summary>
        private async Task ShowMemberPayment(PayableOrder initial, int generation, StackPanel body)
        {
            if (account is not { } repository) return;
            // One key is created per dialog and reused on every cancel attempt, so repeated cancel
            // clicks send the same key to CancelOrderAsync.
            string cancelKey = "payment-cancel-" + Guid.NewGuid().ToString("N");
            // Replaced by each successful fetch, while initial still supplies the order Id for
            // every request.
            PayableOrder current = initial;
            TextBlock status = new() { Foreground = Brush("BydInk"), TextWrapping = TextWrapping.Wrap };
            TextBlock notice = new() { Foreground = Brush("BydSecondary"), TextWrapping = TextWrapping.Wrap };
            StackPanel details = new();
            Button open = LocalDesignAction("打开付款页面");
            Button cancel = LocalDesignAction("取消订单");
            Button refresh = LocalDesignAction("刷新状态");
            Button close = LocalDesignAction("稍后支付");
            // True while a fetch is in flight; it disables the action buttons and makes later
            // PullAsync calls return at once.
            bool working = false;
            // Remember what the details card last showed, so Render can tell whether the card must
            // be rebuilt.
            PaymentPayload? renderedPayment = null;
            string renderedStatus = "";
            bool renderedExpired = false;
            bool closed = false;
            DateTimeOffset lastPoll = DateTimeOffset.UtcNow;
            // Linked to modalLifetime, so cancelling either one aborts in-flight requests; Closing
            // cancels it.
            CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(modalLifetime.Token);
            body.Children.Add(status); body.Children.Add(notice);
            body.Children.Add(Card(details, 16));
            body.Children.Add(open); body.Children.Add(refresh); body.Children.Add(cancel);
            body.Children.Add(close);
            // The height cap follows the window: a root 800 high allows 680, and anything under
            // 370 falls back to 250.
            ContentDialog dialog = new()
            {
                Title = "支付",
                Content = new ScrollViewer { Content = body, MaxHeight = Math.Max(250, Root.ActualHeight - 120) },
                XamlRoot = Root.XamlRoot
            };
            SetLocalDialogTitle(dialog, "支付");
            dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(24);
            dialog.Resources["ContentDialogMaxWidth"] = 560d;
            void Copy(string text)
            {
                DataPackage package = new();
                package.SetText(text);
                Clipboard.SetContent(package);
                SetLocalText(notice, "已复制，请核对网络与金额。");
            }
            void Render()
            {
                // Prefers the account client's clock so the countdown follows that clock, falling
                // back to local UTC.
                DateTimeOffset now = accountClient?.Now ?? DateTimeOffset.UtcNow;
                // Only these three statuses are payable; any other status, including applied,
                // shows just its status name and a closing message.
                bool active = current.Snapshot.Status is "created" or "pending" or "underpaid";
                bool expired = current.ExpiresAt <= now;
                if (expired && active) SetLocalText(status, "订单已过期，请重新选择套餐。");
                else if (active)
                    SetLocalTemplateParts(status, "{status} · 剩余 {time}",
                        new Dictionary<string, string> { ["time"] = (current.ExpiresAt - now).ToString(current.ExpiresAt - now >= TimeSpan.FromHours(1) ? @"h\:mm\:ss" : @"mm\:ss") },
                        new Dictionary<string, string> { ["status"] = current.Snapshot.StatusName });
                else SetLocalText(status, current.Snapshot.StatusName);
                open.IsEnabled = !working && active && !expired && current.Payment is WebPayment;
                cancel.IsEnabled = !working && active && !expired;
                refresh.IsEnabled = !working;
                open.Visibility = current.Payment is WebPayment ? Visibility.Visible : Visibility.Collapsed;
                // Details are rebuilt only when the payment, status or expiry flag changes. The
                // per-second timer therefore updates just the countdown and button states, and the
                // address TextBox is not recreated while the user is selecting text.
                // Skips the rebuild when nothing shown has changed, so the one-second tick and
                // repeated polls do not rebuild the card.
                if (Equals(renderedPayment, current.Payment)
                    && renderedStatus == current.Snapshot.Status && renderedExpired == expired) return;
                renderedPayment = current.Payment;
                renderedStatus = current.Snapshot.Status;
                renderedExpired = expired;
                details.Children.Clear();
                // Inactive or expired orders get one message: applied orders say membership is
                // active, all others say the order can no longer be paid.
                if (!active || expired)
                {
                    details.Children.Add(LocalText(current.Snapshot.Status == "applied" ? "会员已开通，可返回连接 VPN。" : "此订单不能继续付款。", 14, "BydInk"));
                    return;
                }
                switch (current.Payment)
                {
                    case UsdtPayment usdt:
                        details.Children.Add(LocalText("USDT · TRON（TRC20）", 16, "BydInk"));
                        // A read-only TextBox lets the user select the address, and the copy
                        // buttons copy the exact AmountText string rather than a reformatted
                        // number.
                        TextBox address = new() { Text = usdt.Address, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Header = "收款地址" };
                        SetLocalHeader(address, "收款地址");
                        details.Children.Add(address);
                        Button copyAddress = LocalDesignAction("复制收款地址");
                        copyAddress.Click += (_, _) => Copy(usdt.Address);
                        details.Children.Add(copyAddress);
                        details.Children.Add(LocalTemplate("应转金额 {amount} USDT", "amount", usdt.AmountText, 18, "BydInk"));
                        Button copyAmount = LocalDesignAction("复制精确金额");
                        copyAmount.Click += (_, _) => Copy(usdt.AmountText);
                        details.Children.Add(copyAmount);
                        details.Children.Add(LocalText("仅使用 TRC20 网络，转账金额必须完全一致。", 12, "BydSecondary"));
                        Button usdtDetail = LocalDesignAction("采购详情");
                        usdtDetail.Click += (_, _) => ShowUsdtPaymentDetails(usdt);
                        details.Children.Add(usdtDetail);
                        // The confirmation counter appears only when a required count is present.
                        if (usdt.RequiredConfirmations is { } required)
                            details.Children.Add(LocalTemplate("区块确认 {count} / {required}", new Dictionary<string, string>
                            {
                                ["count"] = usdt.Confirmations.ToString(CultureInfo.InvariantCulture),
                                ["required"] = required.ToString(CultureInfo.InvariantCulture)
                            }, 14, "BydInk"));
                        // A non-null RemainingText means part of the amount is still owed, so the
                        // owed amount gets its own copy and detail buttons.
                        if (usdt.RemainingText is { } shortfall)
                        {
                            details.Children.Add(LocalTemplate("尚差 {amount} USDT，暂未开通。", "amount", shortfall, 14, "BydInk"));
                            Button shortfallCopy = LocalDesignAction("复制待补金额");
                            shortfallCopy.Click += (_, _) => Copy(shortfall);
                            details.Children.Add(shortfallCopy);
                            Button shortfallDetail = LocalDesignAction("采购详情");
                            shortfallDetail.Click += (_, _) => ShowShortfallDetails(shortfall);
                            details.Children.Add(shortfallDetail);
                        }
                        break;
                    case WebPayment web:
                        details.Children.Add(LocalText("将在系统浏览器完成支付", 14, "BydInk"));
                        Button copyUrl = LocalDesignAction("复制付款链接");
                        copyUrl.Click += (_, _) => Copy(web.Url.AbsoluteUri);
                        details.Children.Add(copyUrl);
                        Button webDetail = LocalDesignAction("采购详情");
                        webDetail.Click += (_, _) => ShowWebPaymentDetails(web);
                        details.Children.Add(webDetail);
                        break;
                    // Covers a missing payment or any other payment type.
                    default:
                        details.Children.Add(LocalText("收款信息尚未准备好，可刷新或稍后从订单记录继续。", 14, "BydSecondary"));
                        break;
                }
            }
            // Hides the dialog instead of fetching when the session generation has changed. It
            // sets working and renders before the request so the buttons disable. A cancel is
            // always followed by a fresh fetch, so the card shows the server's state afterwards.
            async Task PullAsync(bool cancelOrder = false)
            {
                if (working || closed) return;
                if (repository.SessionGeneration != generation) { dialog.Hide(); return; }
                working = true; lastPoll = DateTimeOffset.UtcNow; Render();
                // Cancellation caused by closing is ignored silently, other errors appear in the
                // notice unless closed, and finally always clears working.
                try
                {
                    if (cancelOrder)
                        await repository.CancelOrderAsync(initial.Snapshot.Id, cancelKey, generation, lifetime.Token);
                    PayableOrder refreshed = await repository.GetPayableOrderAsync(initial.Snapshot.Id, generation, lifetime.Token);
                    // The dialog may close or the session may change during the awaits, and in
                    // that case the fetched order is dropped.
                    if (closed || repository.SessionGeneration != generation) return;
                    current = refreshed; lastPoll = DateTimeOffset.UtcNow;
                    SetLocalText(notice, current.Snapshot.Status == "applied" ? "付款到账，会员权益已更新。" : "到账与会员开通状态以服务端确认为准。");
                    // Once the order is applied, RestoreAsync runs with the dialog's token.
                    if (current.Snapshot.Status == "applied") await repository.RestoreAsync(lifetime.Token);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
                catch (Exception e) { if (!closed) SetLocalText(notice, AccountError(e)); }
                finally { working = false; if (!closed) Render(); }
            }
            open.Click += async (_, _) =>
            {
                // Expiry is checked again at click time, because the button state is refreshed
                // only once a second.
                if (current.Payment is WebPayment web && current.ExpiresAt > (accountClient?.Now ?? DateTimeOffset.UtcNow))
                {
                    try { if (!await Windows.System.Launcher.LaunchUriAsync(web.Url)) SetLocalText(notice, "未能打开付款页面，可复制链接重试。"); }
                    catch (Exception) { SetLocalText(notice, "未能打开付款页面，可复制链接重试。"); }
                }
            };
            // Sends the cancel request right away, with no confirmation, then re-fetches the
            // order.
            cancel.Click += async (_, _) => await PullAsync(cancelOrder: true);
            refresh.Click += async (_, _) => await PullAsync();
            close.Click += (_, _) => dialog.Hide();
            DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += async (_, _) =>
            {
                // Stops the dialog within a second of a session change, even while idle.
                if (repository.SessionGeneration != generation) { dialog.Hide(); return; }
                // Skips the redraw during a fetch, because PullAsync renders again when it
                // finishes.
                if (!working) Render();
                if (DateTimeOffset.UtcNow - lastPoll >= TimeSpan.FromSeconds(3)) await PullAsync();
            };
            // Renders before the first fetch so status and buttons appear at once, and starts the
            // timer before that fetch.
            dialog.Opened += async (_, _) =>
            {
                Render();
                timer.Start();
                await PullAsync();
            };
            dialog.Closing += (_, _) =>
            {
                // Set first so any fetch still awaiting stops touching the UI, then the timer
                // stops and pending requests are cancelled.
                closed = true;
                timer.Stop();
                lifetime.Cancel();
            };
            await ShowAccountDialogAsync(dialog);
        }

        /// <summary>
        /// Holds both maintenance locks for as long as the returned scope is not disposed.
        /// </summary>
        private sealed class AppUpdateGate : IUpdateInstallationGate
        {
            private readonly VpnController vpn;
            private readonly AccountRepository account;
            public AppUpdateGate(VpnController vpn, AccountRepository account)
            {
                this.vpn = vpn;
                this.account = account;
            }
            public async Task<IAsyncDisposable> AcquireAsync(CancellationToken ct)
            {
                // Taken synchronously before any await, so connection maintenance begins before
                // the account lock is requested.
                IDisposable connectionLock = vpn.BeginUpdateMaintenance();
                IAsyncDisposable? accountLock = null;
                try
                {
                    accountLock = await account.AcquireUpdateMaintenanceAsync(ct);
                    await vpn.ConfirmDisconnectedForUpdateAsync(ct);
                    return new Scope(accountLock, connectionLock);
                }
                catch
                {
                    // On any failure, including cancellation, releases whatever was acquired,
                    // account lock first, and rethrows.
                    if (accountLock is not null) await accountLock.DisposeAsync();
                    connectionLock.Dispose();
                    throw;
                }
            }
            private sealed class Scope : IAsyncDisposable
            {
                private readonly IAsyncDisposable accountLock;
                private readonly IDisposable connectionLock;
                public Scope(IAsyncDisposable accountLock, IDisposable connectionLock)
                { this.accountLock = accountLock; this.connectionLock = connectionLock; }
                /// <summary>
                /// The finally ensures the connection lock is released even if releasing the
                /// account lock throws.
                /// </summary>
                public async ValueTask DisposeAsync()
                {
                    try { await accountLock.DisposeAsync(); }
                    finally { connectionLock.Dispose(); }
                }
            }
        }

    }
}
