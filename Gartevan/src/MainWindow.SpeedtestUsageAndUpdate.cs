/*
 * Builds the speed-test page, reports foreground and VPN usage time to the account repository, and
 * runs the update dialog for the main window. The page builder lays out metric tiles, a 0–1000
 * gauge, and server and history cards. It then hands the live controls to a SpeedtestView, which
 * owns the run, cancel, clear and resize handlers. The two usage methods share the
 * usageUid/usageTick and usageVpnSince/usageVpnUid/usageVpnGeneration fields: UpdateUsageVPN
 * records when a confirmed connection starts and reports its length once it is confirmed down,
 * while RecordUsageAsync reports elapsed foreground time and the running VPN session. The update
 * dialog checks on the first click and installs on a later click, sharing one cancellation source
 * with the dialog's lifetime.
 */
namespace Gartevan;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Gartevan.Data.Repositories;
using Gartevan.Data.Platform;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Gartevan.Data.Network;
using Gartevan.Data.Local;
using Path = Microsoft.UI.Xaml.Shapes.Path;

public sealed partial class MainWindow : Window
{
    private UIElement SpeedtestPage()
    {
        var scope = CurrentOperationsScope();
        var controller = this.vpn;
        var history = this.speedtestHistory;
        // VPN state is read once here, so the route text and the view keep these values even if
        // the connection changes while the page is shown.
        var throughVpn = controller.Connected;
        var nodeId = controller.NodeId;
        var routingMode = controller.RoutingMode;
        var busy = false;
        var acceptingProgress = false;
        var root = new StackPanel { Spacing = 16 };
        var split = new Grid { ColumnSpacing = 20, RowSpacing = 16 };
        var left = new StackPanel { Spacing = 18 };
        var side = new StackPanel { Spacing = 16 };
        var metrics = new Grid { ColumnSpacing = 6 };
        var fields = new List<TextBlock>();
        // Each label becomes one equal-width column, and its position in this array is the index
        // used for the control names and for the matching entry in fields: fields[0] is download
        // and fields[4] is loss.
        foreach (var name in new[] { "↓ 下载 Mbps", "↑ 上传 Mbps", "HTTP 延迟 ms", "HTTP 抖动 ms", "丢包 %" })
        {
            var index = fields.Count;
            metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tile = new StackPanel { Spacing = 4 };
            var label = LocalText(name, 13, "PriralorSecondary");
            label.Name = $"SpeedtestMetricLabel{index}";
            tile.Children.Add(label);
            var value = Text("—", 17, "PriralorInk");
            value.Name = $"SpeedtestMetricValue{index}";
            fields.Add(value);
            tile.Children.Add(value);
            var card = new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(14),
                Background = Brush("PriralorBackground"),
                Child = tile
            };
            Grid.SetColumn(card, index);
            metrics.Children.Add(card);
        }
        left.Children.Add(metrics);
        var gauge = new Canvas { Width = 400, Height = 375 };
        // The needle starts at the zero mark: its free end (93.9, 306.1) is 106.1 left of and
        // 106.1 below the pivot (200, 200), which puts it 150 units out at 135° with y growing
        // downward, the same radius and angle as the track's start.
        var needle = new Line { X1 = 200, Y1 = 200, X2 = 93.9, Y2 = 306.1, Stroke = Brush("PriralorPrimary"), StrokeThickness = 5 };
        var track = new PathGeometry();
        var start = PolarPoint(135, 150);
        var figure = new PathFigure { StartPoint = start };
        // The track starts at 135° and adds 90 steps of 3°, so it sweeps 270° and ends at 405°,
        // drawn as short line segments rather than as an arc.
        for (var angle = 1; angle <= 90; angle++)
            figure.Segments.Add(new LineSegment { Point = PolarPoint(135 + angle * 3, 150) });
        track.Figures.Add(figure);
        gauge.Children.Add(new Path { Data = track, Stroke = Brush("PriralorTint"), StrokeThickness = 26, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        // Left empty and drawn over the grey track; the view is given this geometry together with
        // start.
        var progressTrack = new PathGeometry();
        gauge.Children.Add(new Path { Data = progressTrack, Stroke = Brush("PriralorPrimary"), StrokeThickness = 26, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        // Eleven ticks at 27° spacing cover the same 270° sweep (10 × 27) and are labelled 0 to
        // 1000. Labels sit at radius 109, inside the tick marks, which run from radius 127 to 139.
        for (var index = 0; index <= 10; index++)
        {
            double angle = 135 + index * 27;
            var outer = PolarPoint(angle, 127);
            var inner = PolarPoint(angle, 139);
            gauge.Children.Add(new Line { X1 = outer.X, Y1 = outer.Y, X2 = inner.X, Y2 = inner.Y, Stroke = Brush("PriralorSecondary"), StrokeThickness = 2 });
            var scale = Text((index * 100).ToString(), 13, "PriralorSecondary");
            var point = PolarPoint(angle, 109);
            scale.Width = 40;
            scale.TextAlignment = TextAlignment.Center;
            // Offsetting by half the 40-unit width and about half the line height centres each
            // label on its polar point.
            Canvas.SetLeft(scale, point.X - 20);
            Canvas.SetTop(scale, point.Y - 9);
            gauge.Children.Add(scale);
        }
        gauge.Children.Add(needle);
        var hub = new Ellipse { Width = 18, Height = 18, Fill = Brush("PriralorPrimary") };
        // The 18-unit hub placed at 191 has its centre at 200, the needle's pivot.
        Canvas.SetLeft(hub, 191);
        Canvas.SetTop(hub, 191);
        gauge.Children.Add(hub);
        left.Children.Add(new Viewbox
        {
            Child = gauge,
            MaxWidth = 400,
            Height = 375,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        var number = Text("—", 40, "PriralorInk");
        number.Name = "SpeedtestMainValue";
        number.TextAlignment = TextAlignment.Center;
        left.Children.Add(number);
        var unit = Text("Mbps", 16, "PriralorSecondary");
        unit.TextAlignment = TextAlignment.Center;
        left.Children.Add(unit);
        // An empty uid means no signed-in account, so the prompt asks the user to log in instead
        // of describing a run.
        var status = LocalText(scope.Uid.Length == 0 ? "登录后开始测速" : "点击开始测速，将测量下载、上传与丢包。", 14, "PriralorSecondary");
        status.Name = "SpeedtestStatus";
        status.TextAlignment = TextAlignment.Center;
        left.Children.Add(status);

        var detail = new StackPanel { Spacing = 10 };
        detail.Children.Add(LocalText("测速服务器", 18, "PriralorInk"));
        var serverName = LocalText("开始后自动选择延迟最低的服务器", 14, "PriralorInk");
        serverName.Name = "SpeedtestServerName";
        detail.Children.Add(serverName);
        TextBlock route;
        if (!throughVpn)
            route = LocalText("本地网络测速 · 未连接 VPN", 14, "PriralorSecondary");
        else
        {
            var node = controller.NodeName;
            // With no node name, or with a name that is only a local fallback, a generic route
            // label fills the {node} slot; otherwise the actual node name does.
            route = node is null || controller.NodeNameIsLocalFallback
                ? LocalTemplateParts("经 VPN · {node} · VLESS + REALITY", new Dictionary<string, string>(),
                    new Dictionary<string, string> { ["node"] = controller.NodeNameIsLocalFallback ? "自动匹配线路" : "当前线路" }, 14, "PriralorSecondary")
                : LocalTemplate("经 VPN · {node} · VLESS + REALITY", "node", node, 14, "PriralorSecondary");
        }
        detail.Children.Add(route);
        var budget = LocalText("流量上限以后台下发为准；经 VPN 测速会计入试用配额与会员流量。", 14, "PriralorSecondary");
        budget.Name = "SpeedtestBudget";
        detail.Children.Add(budget);

        var records = new StackPanel { Spacing = 12 };
        records.Children.Add(LocalText("测速记录", 18, "PriralorInk"));
        var rows = new StackPanel { Name = "SpeedtestHistoryRows", Spacing = 12 };
        records.Children.Add(rows);
        // The page object holds the run, history and cancel handlers; this builder only lays it out.
        var view = new SpeedtestView
        {
            needle = needle, progressTrack = progressTrack, start = start, history = history, scope = scope, owner = this,
            rows = rows, controller = controller, throughVpn = throughVpn, nodeId = nodeId, fields = fields, number = number,
            status = status, routingMode = routingMode, budget = budget, serverName = serverName, root = root, split = split, side = side
        };
        // The action and clear buttons are stored on the view as well as laid out here, so the
        // view's handlers can reach them.
        var action = view.action = LocalBusinessButton("开始测速", view.StartRun, true);
        action.Name = "SpeedtestAction";
        action.Width = 220;
        action.MinHeight = 46;
        action.CornerRadius = new CornerRadius(23);
        action.HorizontalAlignment = HorizontalAlignment.Center;
        left.Children.Add(action);
        // Cancel goes through the same handler a routed click would use, with a fresh args object
        // because the business button takes a plain callback.
        var cancel = LocalBusinessButton("停止测速", () => view.OnCancelClicked(this, new RoutedEventArgs()));
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        left.Children.Add(cancel);
        // The label reflects only whether the current account has a pinned line; a null account or
        // session counts as automatic.
        var nodes = LocalBusinessButton(account?.Current?.Pinned is null ? "选择线路 · 自动极速" : "选择线路 · 已固定", view.OpenNodes);
        detail.Children.Add(nodes);
        var clear = view.clear = LocalBusinessButton("清空记录", view.StartClear, false);
        clear.Name = "SpeedtestClear";
        records.Children.Add(clear);
        side.Children.Add(Card(detail, 18));
        side.Children.Add(Card(records, 18));

        var content = Card(left, 24);
        content.CornerRadius = new CornerRadius(24);
        // Neither child gets a grid row or column here. The split and side panels are handed to
        // the view, whose size handler is attached to root below.
        split.Children.Add(content);
        split.Children.Add(side);
        root.SizeChanged += view.OnSizeChanged;
        // The view's acceptingProgress flag is cleared both when the heading's callback fires and
        // when the page unloads.
        root.Children.Add(OperationsHeading("网络测速", () => view.acceptingProgress = false));
        root.Children.Add(split);
        var page = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        page.Loaded += view.OnLoaded;
        page.Unloaded += (_, _) => view.acceptingProgress = false;
        return page;
    }

    private async Task RecordUsageAsync()
    {
        // A pass already in flight makes this call a no-op. The flag is set before the first await
        // and cleared in finally, which also covers the early return inside try.
        if (this.usageBusy) return;
        this.usageBusy = true;
        var repository = this.account;
        var uid = repository?.Current?.Uid;
        var generation = repository?.SessionGeneration ?? 0;
        var now = Stopwatch.GetTimestamp();
        // Elapsed time since the previous pass; for example, a tick 90 s ago gives 90000 ms.
        var ms = (long)Stopwatch.GetElapsedTime(this.usageTick, now).TotalMilliseconds;
        var same = uid is not null && uid == this.usageUid;
        // uid and tick are updated before any await, so the next pass measures from now even when
        // this one returns early or fails.
        this.usageUid = uid; this.usageTick = now;
        try
        {
            if (repository is null || uid is null) return;
            // A failure to bind the installation channel is swallowed so usage reporting still
            // runs.
            try { await repository.BindInstallationChannelAsync(generation); } catch (Exception) { }
            // Foreground time is reported only when the signed-in uid matches the previous pass
            // and the gap is at most 120000 ms. A 5-minute gap reports nothing but still resets
            // the tick.
            if (same && this.usageForeground && ms > 0 && ms <= 120000)
                await repository.TrackUsageAsync(vpn: false, ms, generation);
            // The VPN figure is the whole time since the recorded connection start, not the gap
            // since the last pass, and it is sent only when the connection was recorded for this
            // same uid.
            if (this.vpn.Connected && this.vpn.StatusConfirmed && this.usageVpnUid == uid && this.usageVpnSince is { } started)
                await repository.TrackUsageAsync(vpn: true, (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds, generation);
        }
        catch (Exception) { }
        finally { this.usageBusy = false; }
    }

    /// <summary>
    /// Records a confirmed connection's start, uid and session generation, and reports the
    /// connection's length once a confirmed disconnect follows.
    /// </summary>
    private async void UpdateUsageVPN()
    {
        if (this.vpn.Connected && this.vpn.StatusConfirmed && this.vpn.Since is { } started)
        {
            // A new Since value means a new session; repeated calls for the same session leave the
            // recorded uid and generation unchanged.
            if (this.usageVpnSince != started) { this.usageVpnSince = started; this.usageVpnUid = this.account?.Current?.Uid; this.usageVpnGeneration = this.account?.SessionGeneration ?? 0; }
            return;
        }
        // Nothing is reported while still connected, while the status is unconfirmed, or when no
        // start was recorded.
        if (this.vpn.Connected || !this.vpn.StatusConfirmed || this.usageVpnSince is not { } ended) return;
        var uid = this.usageVpnUid; var generation = this.usageVpnGeneration;
        // The recorded session is cleared before the await, so a second call made during the
        // report finds no start and cannot report the session again.
        this.usageVpnSince = null; this.usageVpnUid = null;
        // The duration is dropped if the account signed in now differs from the one recorded at
        // connection start, or if no account is signed in. The generation sent is the one captured
        // at connection start.
        if (this.account is { } repository && repository.Current?.Uid == uid)
        {
            // Errors are caught here because an async void method has no task for a caller to
            // observe.
            try { await repository.TrackUsageAsync(vpn: true, (long)(DateTimeOffset.UtcNow - ended).TotalMilliseconds, generation); } catch (Exception) { }
        }
    }

    private async Task ShowWindowsUpdateAsync()
    {
        // Opens nothing while another dialog is open or account or update work is active.
        if (this.operationsDialog is not null || this.promotionDialogOpen || this.trialDialogOpen || this.checkoutDialogOpen || this.accountBusy || this.updateBusy) return;
        // The updater is disposed when this method returns, which happens only after the dialog
        // has finished showing.
        using var updater = new WindowsUpdater(
            WindowsUpdateConfiguration.Approved(),
            new WindowsUpdatePublisherVerifier(),
            new WindowsSetupInstaller(),
            new AppUpdateGate(this.vpn, this.account!));

        // CancellationTokenSource is disposable. We keep this lifetime bound to
        // the modal so cancellation outlives any one background checking attempt.
        using var lifetime = new CancellationTokenSource();
        // closed is set by whichever path ends the dialog first. It is checked after each await so
        // that late results do not touch a closed dialog.
        var closed = false;
        UpdateSelection? release = null;
        var body = new StackPanel { Width = 420, Spacing = 14, Padding = new Thickness(24) };
        body.Children.Add(Text("PRIRALOR 浏览器更新", 22, "PriralorInk"));
        body.Children.Add(Text($"当前版本 {ClientBuild.Version}（{ClientBuild.Build}）", 14, "PriralorInk"));
        body.Children.Add(Text("安装前将取消连接请求并确认VPN真正断开；更新过程中暂停账号及VPN操作。安装包必须通过feed签名、哈希和批准发布者验证。", 14, "PriralorSecondary"));
        TextBlock notice = Text(updater.Enabled
            ? "点击检查更新。"
            : "正式更新公钥及发布者尚未配置，自动安装未启用。请从官网手动下载。",
            14, "PriralorSecondary");
        notice.Name = "UpdateNotice";
        body.Children.Add(notice);
        var manual = new HyperlinkButton { Name = "UpdateManualWebsite", Content = "前往 PRIRALOR 官网下载" };
        manual.Click += (_, _) => _ = LocalOperations.OpenManualWebsiteAsync();
        body.Children.Add(manual);
        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            Title = "PRIRALOR 浏览器更新",
            Content = body,
            PrimaryButtonText = "检查更新",
            CloseButtonText = "关闭"
        };
        var buttons = FinishDesignDialog(dialog, body, false, true);
        buttons.Primary.Name = "UpdateAction";
        // With the updater disabled, the check button stays off and only the manual download link
        // remains usable.
        buttons.Primary.IsEnabled = updater.Enabled;
        buttons.Close.Click += (_, _) => { closed = true; lifetime.Cancel(); CloseDialog(dialog); };
        // The first close request from any other source is cancelled and routed through
        // CloseDialog after the shared work is cancelled. Once closed is true, a later Closing is
        // let through.
        dialog.Closing += (_, args) =>
        {
            if (closed) return;
            closed = true;
            args.Cancel = true;
            lifetime.Cancel();
            CloseDialog(dialog);
        };
        // The click work runs as a queued dispatcher callback, so it stays on the UI thread and
        // the click handler returns at once. release carries state between clicks: a click with no
        // selection checks, and a click after a selection was found downloads and installs.
        buttons.Primary.Click += (_, _) => _ = this.DispatcherQueue.TryEnqueue(async () =>
        {
            if (closed) return;
            SetDialogBusy(buttons, true);
            try
            {
                if (release is { } approved)
                {
                    // Account and VPN actions and quitting wait while the gate is taken and the installer runs.
                    this.updateBusy = true;
                    notice.Text = $"正在下载并等待合并：{Formatting.Bytes(approved.Package.Length)}。";
                    // Progress<long> posts each byte count to the synchronization context that is
                    // current when it is created, here the dispatcher callback's, so the notice
                    // can be set directly.
                    var staged = await updater.StageApprovedUpdateAsync(
                        new Progress<long>(value => notice.Text = $"正在下载并等待合并：{Formatting.Bytes(value)} / {Formatting.Bytes(approved.Package.Length)}。"),
                        lifetime.Token);
                    if (closed) return;
                    // A staged package whose build is not newer than the running build is recorded
                    // as skipped and not installed, and the dialog returns to its check state.
                    if (WindowsBuild.IsSameOrNewer(staged.Package.Build))
                    {
                        updater.SkipVersion(staged.Package.Version, staged.Package.Build);
                        notice.Text = $"下载版本 {staged.Package.Version}（{staged.Package.Build}）已不高于当前 Windows 构建。已保存该版本的忽略记录，不再启动安装器。诊断详情：Windows 构建 {staged.Package.Build} 未高于 {WindowsBuild.Raw}。";
                        release = null;
                        buttons.Primary.Content = "检查更新";
                        return;
                    }
                    // With exitCurrentProcess set to true, the installer is asked to end this
                    // process after starting setup.
                    staged.InstallAndRestart(exitCurrentProcess: true);
                    return;
                }
                notice.Text = "正在检查签名更新。";
                var result = await updater.CheckWithUserApprovalAsync(lifetime.Token);
                // No selection means there is nothing to install, and the outcome picks the
                // message shown.
                if (result.Selection is null)
                {
                    notice.Text = result.Outcome switch
                    {
                        UpdateOutcome.Latest => "当前已是最新版本。",
                        UpdateOutcome.Disabled => "更新签名验证尚未启用。",
                        UpdateOutcome.Cancelled => "已停止等待更新响应。当前版本未被修改；检查时间未写入，可稍后重试。",
                        UpdateOutcome.NetworkFailure => "无法连接更新服务器。当前版本未被修改。",
                        UpdateOutcome.Protocol => "更新响应协议错误。当前版本未被修改；请稍后重试。",
                        UpdateOutcome.ValidationFailure => "更新每项签名或哈希必须通过全部验证。当前版本未被修改；请稍后重试。",
                        _ => "检查未完成。当前版本未被修改；检查时间未写入，可稍后重试。"
                    };
                    buttons.Primary.Content = "检查更新";
                }
                else
                {
                    release = result.Selection;
                    notice.Text = $"发现 {release.Package.Version}（{release.Package.Build}）。\n" +
                        $"{release.Package.PublishedAt.ToLocalTime():yyyy-MM-dd HH:mm}\n{release.Package.ReleaseNotes}\n" +
                        $"已通过：{string.Join("、", release.VerifiedClaims)}\n" +
                        $"这些声明仅证明发布者批准 URL、哈希、处置和生命周期：{string.Join("；", release.UnverifiedAssurances)}\n" +
                        $"强制：{(release.Disposition == UpdateDisposition.Mandatory ? "是" : "否")}；下载安装包需要合并 {Formatting.Bytes(release.Package.Length)}，安装后完成版本、哈希及进程身份专门校验";
                    buttons.Primary.Content = "下载并安装";
                    // The manual link, visible from the start, is hidden unless the selection
                    // marks its continuation as trusted and supplies a manual URI.
                    manual.Visibility = release.ContinuationTrusted && release.ManualUri is not null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (OperationCanceledException)
            {
                // Once the dialog is closed, cancellation is expected and stays silent; otherwise
                // the message is shown and Close is re-enabled. updateBusy is cleared on every
                // exit, but the buttons are restored only while the dialog is open.
                if (closed) return;
                notice.Text = "等待取消时发生系统错误；当前版本未被更改，请保持应用运行。诊断详情：更新等待已取消。";
                buttons.Close.IsEnabled = true;
            }
            catch (Exception error)
            {
                if (closed) return;
                notice.Text = $"更新发生错误，当前版本未更改。诊断详情：{error.Message}";
                buttons.Close.IsEnabled = true;
            }
            finally { this.updateBusy = false; if (!closed) SetDialogBusy(buttons, false); }
        });
        // Registering the dialog makes the opening guard refuse another dialog while this one is
        // shown.
        this.operationsDialog = dialog;
        try { await this.ShowClientDialogAsync(dialog); }
        finally
        {
            // Marking closed and cancelling here stops any queued or running click work once the
            // dialog is gone. operationsDialog is cleared only if it still points to this dialog.
            closed = true;
            lifetime.Cancel();
            if (ReferenceEquals(this.operationsDialog, dialog)) this.operationsDialog = null;
        }
    }
}
