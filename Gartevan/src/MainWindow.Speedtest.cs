/*
 * Drives the speed test page: saved measurement history, plus a test run either through the VPN
 * node or on the local network. RunSpeedtestAsync works as a toggle. While a run is busy it calls
 * owner.CancelSpeedtest; otherwise it starts a run with its own cancellation source, published in
 * owner.speedtestCancellation. A run may ask for confirmation of trial quota use, then fetches a
 * server batch and runs a SpeedtestTransport, sending progress to the UI thread. It then shows and
 * saves the result and reloads the history via LoadHistoryAsync. The busy and acceptingProgress
 * flags, together with the scope checks (IsStillCurrent, owner.OperationsCurrent), keep late
 * callbacks and stale pages from changing the display. The finally block resets the flags and the
 * buttons on every exit path.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Windows.UI.ViewManagement;
using Windows.ApplicationModel.DataTransfer;

namespace Gartevan;

public sealed partial class MainWindow
{
    private sealed partial class SpeedtestView
    {
        /// <summary>
        /// Reads the stored measurements for the scope's uid and rebuilds rows from scratch. Any
        /// exception is caught, and the rows are replaced by an error line only if the page is
        /// still current.
        /// </summary>
        internal async Task LoadHistoryAsync()
        {
            try
            {
                IReadOnlyList<SpeedtestMeasurement> records = await history.ReadAsync(scope.Uid);
                if (!owner.OperationsCurrent(scope)) return;
                rows.Children.Clear();
                foreach (SpeedtestMeasurement row in records)
                {
                    StackPanel panel = new(){ Spacing = 4 };
                    panel.Children.Add(LocalTemplate("{server} · {time}", new Dictionary<string, string>
                    {
                        ["server"] = row.ServerName,
                        ["time"] = row.At.ToLocalTime().ToString("MM-dd HH:mm")
                    }, 14, "BydInk"));
                    // A "+" marks a speed that is only a lower bound; for example, 87.5 with
                    // DownloadLowerBound shows as "87.50+".
                    Dictionary<string, string> values = new()
                    {
                        ["download"] = row.DownloadMbps.ToString("0.00") + (row.DownloadLowerBound ? "+" : "")
                    };
                    // Without an upload value, the "not measured" text goes in the second
                    // dictionary of LocalTemplateParts, kept apart from the numeric values; the
                    // budget and status texts below use the same split.
                    panel.Children.Add(row.UploadMbps is { } upload
                        ? LocalTemplate("↓ {download} / ↑ {upload} Mbps", new Dictionary<string, string>(values)
                        {
                            ["upload"] = upload.ToString("0.00") + (row.UploadLowerBound ? "+" : "")
                        }, 14, "BydSecondary")
                        : LocalTemplateParts("↓ {download} / ↑ {upload} Mbps", values, new Dictionary<string, string>
                        {
                            ["upload"] = "未测量"
                        }, 14, "BydSecondary"));
                    rows.Children.Add(panel);
                }
                if (records.Count == 0) rows.Children.Add(LocalText("暂无测速记录", 14, "BydSecondary"));
            }
            catch (Exception)
            {
                if (owner.OperationsCurrent(scope))
                {
                    rows.Children.Clear();
                    rows.Children.Add(LocalText("记录读取失败，可清空后重新测速。", 14, "BydSecondary"));
                }
            }
        }

        internal async Task RunSpeedtestAsync()
        {
            // A press during a run is treated as a stop request, not a new run.
            if (busy) { owner.CancelSpeedtest(); return; }
            if (!IsStillCurrent())
            {
                // A page that is no longer current is left: an empty uid goes to the account
                // route, and otherwise the speedtest route is opened again.
                if (scope.Uid.Length == 0) owner.Navigate(ShellRoute.Account);
                else owner.Navigate(ShellRoute.Speedtest);
                return;
            }
            busy = true;
            clear.IsEnabled = false;
            // Progress callbacks are honoured only while this is true; it is cleared as soon as
            // the run returns.
            acceptingProgress = true;
            CancellationTokenSource cancellation = new();
            owner.speedtestCancellation = cancellation;
            SetLocalContent(action, "停止测速");
            foreach (TextBlock field in fields) SetUserText(field, "—");
            number.Text = "—";
            SetGauge(0);
            try
            {
                // The quota dialog appears only for VPN runs while the trial status is exactly
                // "active".
                if (throughVpn && owner.account?.Current?.Trial.Status == "active")
                {
                    // Refuses to stack a second dialog. The return still passes through finally,
                    // which re-enables the buttons and clears busy.
                    if (owner.operationsDialog != null || owner.promotionDialogOpen || owner.trialDialogOpen ||
                        owner.checkoutDialogOpen)
                    {
                        SetLocalText(status, "请先关闭当前弹窗。");
                        return;
                    }
                    StackPanel content = new() { Width = 360, Spacing = 16, Padding = new Thickness(28) };
                    TextBlock title = LocalText("测速流量说明", 19, "BydInk");
                    title.TextAlignment = TextAlignment.Center;
                    content.Children.Add(title);
                    content.Children.Add(LocalText(
                        "经 VPN 测速会消耗免费试用配额。下载与上传合计流量受后台配置的上限限制；停止测速不会退回已使用的流量。",
                        14, "BydSecondary"));
                    ContentDialog dialog = new()
                    {
                        XamlRoot = owner.Root.XamlRoot,
                        Title = "测速流量说明",
                        Content = content,
                        PrimaryButtonText = "开始测速",
                        CloseButtonText = "取消"
                    };
                    SetLocalDialogTitle(dialog, "测速流量说明", null);
                    SetLocalDialogPrimary(dialog, "开始测速");
                    SetLocalDialogClose(dialog, "取消");
                    owner.FinishDesignDialog(dialog, content, false, false);
                    // Registering the dialog makes the open-dialog check above see it. The finally
                    // below clears the field only if no other dialog has replaced it.
                    owner.operationsDialog = dialog;
                    bool confirmed;
                    try
                    {
                        ContentDialogResult choice = await owner.ShowClientDialogAsync(dialog, false);
                        confirmed = IsDesignPrimary(dialog, choice);
                    }
                    finally
                    {
                        if (owner.operationsDialog == dialog) owner.operationsDialog = null;
                    }
                    // If the token was cancelled while the dialog was open, this throws, and the
                    // cancellation handler reports that the test was stopped.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!confirmed || !IsStillCurrent())
                    {
                        SetLocalText(status, "已取消测速，本次不保存记录。");
                        return;
                    }
                }
                SetLocalText(status, "正在获取测速服务器…");
                // The node id is sent only for VPN runs; local runs pass null.
                SpeedtestBatch batch = await owner.account.SpeedtestServersAsync(
                    throughVpn ? nodeId : null, routingMode, scope.Session, cancellation.Token);
                if (!IsStillCurrent())
                {
                    cancellation.Cancel();
                    return;
                }
                // The byte limit is shown in decimal megabytes with up to two decimals; for
                // example, 12_345_678 bytes shows as "12.35".
                SetLocalTemplateParts(budget, "下载与上传合计最多 {size} MB；{quota}", new Dictionary<string, string>
                {
                    ["size"] = (batch.MaxBytes / 1_000_000d).ToString("0.##")
                }, new Dictionary<string, string>
                {
                    ["quota"] = throughVpn ? "计入试用配额与会员流量。" : "本地网络测速不计入 VPN 配额。"
                });
                using SpeedtestTransport runner = CreateTransport();
                // The transport is disposed when the try block exits. Progress arrives from the
                // run and is queued onto the UI dispatcher.
                SpeedtestMeasurement result = await runner.RunAsync(batch, throughVpn, progress =>
                    owner.DispatcherQueue.TryEnqueue(() =>
                    {
                        // This handler runs on the UI thread, possibly after the run ended or was
                        // stopped, so each of these conditions drops the update.
                        // Readings that arrive after acceptingProgress is cleared are dropped, so a
                        // finished or abandoned run cannot move the gauge.
                        if (!busy || !acceptingProgress || cancellation.IsCancellationRequested) return;
                        // A change of page or network state while running aborts the run through
                        // the same token.
                        if (!IsStillCurrent()) { cancellation.Cancel(); return; }
                        PresentSpeedtestProgress(status, serverName, progress);
                        if (progress.Mbps is { } speed)
                        {
                            // Readings above 1000 Mbps get a "+" (1200.5 shows as "1200.50+"), but
                            // the gauge still receives the raw value.
                            number.Text = speed.ToString("0.00") + (speed > 1_000 ? "+" : "");
                            SetGauge(speed);
                        }
                    }), cancellation.Token);
                // Cleared before anything else, so handlers still queued from the run cannot
                // overwrite the final figures.
                acceptingProgress = false;
                if (!IsStillCurrent()) return;
                // fields holds, in order, download, upload, latency, jitter and loss.
                SetUserText(fields[0], result.DownloadMbps.ToString("0.00") + (result.DownloadLowerBound ? "+" : ""));
                if (result.UploadMbps is { } upload) SetUserText(fields[1], upload.ToString("0.00") + (result.UploadLowerBound ? "+" : ""));
                else SetLocalText(fields[1], "未测量");
                fields[2].Text = result.LatencyMs.ToString("0.0");
                fields[3].Text = result.JitterMs.ToString("0.0");
                if (result.LossPercent is { } loss) SetUserText(fields[4], loss.ToString("0.0"));
                else SetLocalText(fields[4], "不支持");
                number.Text = result.DownloadMbps.ToString("0.00");
                SetGauge(result.DownloadMbps);
                SetUserText(serverName, result.ServerName);
                // Any lower-bound result means the traffic budget ran out. Otherwise a missing
                // upload means the budget ended before upload, and only a complete run gets the
                // plain text.
                string completion = result.DownloadLowerBound || result.UploadLowerBound
                    ? "测速完成 · 流量预算用尽，带 + 的结果为速度下限。"
                    : result.UploadMbps is null ? "测速完成 · 预算用尽，上传未测量。" : "测速完成";
                SetLocalText(status, completion);
                try
                {
                    // Saving uses the run's token. A stop during the save is rethrown to the outer
                    // cancellation handler, and any other save failure only adds a note after the
                    // completion text.
                    await history.AddAsync(scope.Uid, result, cancellation.Token);
                    if (IsStillCurrent()) await LoadHistoryAsync();
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    if (IsStillCurrent())
                        SetLocalTemplateParts(status, "{result}；记录保存失败。",
                            new Dictionary<string, string>(), new Dictionary<string, string>
                            {
                                ["result"] = completion
                            });
                }
                // While the VPN is connected, the budget line is replaced by this month's usage;
                // missing account data counts as 0.
                if (owner.vpn.Connected && owner.OperationsCurrent(scope))
                    SetLocalTemplate(budget, "{used} / {limit} 本月已用", new Dictionary<string, string>
                    {
                        ["used"] = Formatting.Bytes(owner.account.Current?.VpnUsed ?? 0),
                        ["limit"] = Formatting.Bytes(owner.account.Current?.VpnLimit ?? 0)
                    });
            }
            catch (OperationCanceledException)
            {
                // Tells a user stop (page still current) apart from an abort caused by a change in
                // network or VPN state.
                if (owner.OperationsCurrent(scope))
                    SetLocalText(status, IsStillCurrent() ? "测速已停止，本次不保存记录。" : "网络或 VPN 状态已变化，测速已中止。");
            }
            catch (Exception ex)
            {
                if (owner.OperationsCurrent(scope))
                {
                    if (ex is ApiException api) SetLocalTemplate(status, "{error} 可重新测速。",
                        new Dictionary<string, string> { ["error"] = api.UserMessage });
                    else SetLocalText(status, "测速服务器暂时不可用，或测速参数已经过期。 可重新测速。");
                }
            }
            finally
            {
                // Clears the owner's reference only if no newer run has already replaced it with
                // its own source.
                if (ReferenceEquals(owner.speedtestCancellation, cancellation))
                    owner.speedtestCancellation = null;
                acceptingProgress = false;
                cancellation.Dispose();
                busy = false;
                SetLocalContent(action, "重新测速");
                clear.IsEnabled = true;
                owner.CheckOperationsPageEnd(scope);
                // If the speedtest page of the same view generation is still showing but its scope
                // has gone stale, the user is sent to the account route.
                if (owner.state.Route == ShellRoute.Speedtest && owner.operationsViewGeneration == scope.View &&
                    !owner.OperationsCurrent(scope))
                    owner.Navigate(ShellRoute.Account);
            }
        }
    }
}
