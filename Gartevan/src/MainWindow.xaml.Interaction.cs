/*
 * Drives the node picker, the platinum upgrade prompt, page transition animation, desktop
 * integration (preferences, startup entry, notification-area icon, hotkeys, quitting), startup
 * auto-connect, the settings page layout and speedtest progress text. Node loads and saves capture
 * the account's session generation and the signed-in uid before awaiting, and drop results or
 * errors that no longer match when the call returns. After a flag changes, the code calls Navigate
 * again for the current route so the page reflects the new state. Tray commands arrive through a
 * callback and are queued onto the window's DispatcherQueue before any UI work runs.
 */
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.System;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace Gartevan
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// With no pending selection the caption reports the saved state: a null profile or a null
        /// Pinned value shows the automatic label. A pending selection with a caption object is
        /// bound through WindowsClientText, and without one the raw selection name is shown.
        /// </summary>
        TextBlock NodeSelectedCaption(UserProfile profile)
        {
            if (!nodeHasSelection) return LocalText(profile?.Pinned == null ? "自动极速" : "已固定线路", 19, "BydInk");
            var caption = nodeSelectionCaption;
            if (caption == null) return Text(nodeSelectionName, 19, "BydInk");
            var text = Text("", 19, "BydInk");
            WindowsClientText.Bind(text, caption.Key, (target, value) => ((TextBlock)target).Text = value, "text",
                caption.Arguments, caption.LocalizedArguments);
            return text;
        }
        async Task LoadNodesAsync()
        {
            // One load at a time, and only while an account is signed in.
            if (nodeLoading || account?.Current is not { } user) return;
            var generation = account.SessionGeneration;
            // Bumping the revision makes any response from an earlier request compare unequal and
            // be discarded.
            var revision = ++nodeRequestRevision;
            // A null country means the whole catalog; a country is only requested in areas mode.
            var country = nodeAreasMode ? nodeCountry : null;
            // Navigating here renders the loading state before the await.
            nodeLoading = true; nodeLoadError = null; Navigate(ShellRoute.Nodes);
            try
            {
                var data = country == null ? await account.NodeCatalogAsync() : await account.NodeAreasAsync(country);
                // The response is dropped if a newer request started, the user or session
                // generation changed, or the user left the nodes page.
                if (revision != nodeRequestRevision || account.Current?.Uid != user.Uid ||
                    account.SessionGeneration != generation || state.Route != ShellRoute.Nodes) return;
                // The target field follows the country captured at the start, not the current
                // mode.
                if (country == null) nodeCatalog = data; else nodeAreas = data;
            }
            catch (Exception e)
            {
                // The route is not checked here, so an error is still kept after leaving the page
                // as long as the request and session are current.
                if (revision == nodeRequestRevision && account.Current?.Uid == user.Uid && account.SessionGeneration == generation)
                    nodeLoadError = AccountError(e);
            }
            finally
            {
                // Only the latest request clears the loading flag; a superseded one leaves it to
                // the request that replaced it.
                if (revision == nodeRequestRevision)
                {
                    nodeLoading = false;
                    if (state.Route == ShellRoute.Nodes) Navigate(ShellRoute.Nodes);
                }
            }
        }
        async Task SaveNodeSelectionAsync()
        {
            if (nodeSaving || !nodeHasSelection || account?.Current is not { } user) return;
            // A concrete node (non-null selection) needs pin permission; without it the upgrade
            // dialog is shown instead. A null selection, the automatic choice, passes for every
            // user.
            if (nodeSelection != null && !user.Subscription.CanPinNode)
            {
                await ShowNodeUpgradeAsync(nodeSelectionName, nodeSelection.CountryCode ?? "");
                return;
            }
            var generation = account.SessionGeneration; nodeSaving = true; Navigate(ShellRoute.Nodes);
            try
            {
                // Users without pin permission who chose automatic reach here with a null
                // selection and skip the pin call, getting only the notice.
                if (user.Subscription.CanPinNode) await account.PinAsync(nodeSelection, sessionGeneration: generation);
                // A session switch during the pin returns silently; the finally block still clears
                // the saving flag.
                if (account.Current?.Uid != user.Uid || account.SessionGeneration != generation) return;
                // The notice wording depends on whether the VPN is connected at this moment.
                SetLocalAccountNotice(vpn.Connected ? "线路已保存，下次连接生效。" : "线路已选择，点击连接即可使用。");
                nodeHasSelection = false; Navigate(ShellRoute.Vpn);
            }
            catch (Exception e)
            {
                // As for loads, an error of a previous session is dropped.
                if (account.Current?.Uid == user.Uid && account.SessionGeneration == generation) nodeLoadError = AccountError(e);
                if (state.Route == ShellRoute.Nodes) Navigate(ShellRoute.Nodes);
            }
            finally
            {
                // Runs on every exit path, including the silent return after a session change.
                nodeSaving = false;
                if (state.Route == ShellRoute.Nodes) Navigate(ShellRoute.Nodes);
            }
        }
        async Task ShowNodeUpgradeAsync(string countryName, string code)
        {
            // Skipped while either dialog is open; trialDialogOpen is also the flag this dialog
            // holds while showing.
            if (trialDialogOpen || promotionDialogOpen) return;
            var content = new StackPanel
            {
                Name = "NodeUpgradeContent",
                Width = 404,
                Spacing = 14,
                Padding = new Thickness(28, 28, 28, 24),
            };
            var badge = CountryBadge(code);
            // CountryBadge's result is only centered when it is a FrameworkElement.
            if (badge is FrameworkElement badgeElement) badgeElement.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(badge);
            var heading = LocalTemplate("「{country}」是铂金专线", "country", countryName, 24, "BydInk");
            heading.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
            content.Children.Add(heading);
            var body = LocalText("普通会员支持自动极速。升级铂金后，可固定国家、省份或服务器，并使用回国专线。", 12, "BydSecondary");
            body.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
            content.Children.Add(body);
            // Two equal star columns: ordinary membership on the left, platinum in column 1.
            var comparison = new Grid { ColumnSpacing = 10 };
            comparison.ColumnDefinitions.Add(new());
            comparison.ColumnDefinitions.Add(new());
            comparison.Children.Add(new Border
            {
                Child = new StackPanel { Spacing = 6 }.Tap(x =>
                {
                    x.Children.Add(LocalText("普通会员", 12, "BydInk")); x.Children.Add(LocalText("自动匹配线路\n同时登录 1 台设备", 12, "BydSecondary"));
                }), Background = Brush("BydBackground"), CornerRadius = new CornerRadius(14), Padding = new Thickness(14)
            });
            var platinum = new Border
            {
                Child = new StackPanel { Spacing = 6 }.Tap(x =>
                {
                    x.Children.Add(LocalText("铂金会员", 12, "BydGold"));
                    // The foreground is overridden to white so the text stays readable on the
                    // ink-colored background.
                    x.Children.Add(LocalText("可固定线路\n回国专线\n同时登录 2 台设备", 12, "BydInk")
                        .Tap(t => t.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)));
                }), Background = Brush("BydInk"), CornerRadius = new CornerRadius(14), Padding = new Thickness(14)
            };
            Grid.SetColumn(platinum, 1); comparison.Children.Add(platinum);
            content.Children.Add(comparison);
            var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "升级铂金会员", Content = content, PrimaryButtonText = "查看铂金套餐", CloseButtonText = "继续使用自动极速" };
            SetLocalDialogTitle(dialog, "升级铂金会员");
            // The helper returns the dialog's primary and close buttons, whose labels are then
            // registered for localization.
            var (primary, close) = FinishDesignDialog(dialog, content, gold: true);
            SetLocalContent(primary, "查看铂金套餐"); SetLocalContent(close, "继续使用自动极速");
            // Cleared in finally so a failed show does not block later dialogs.
            trialDialogOpen = true;
            try
            {
                if (IsDesignPrimary(dialog, await ShowAccountDialogAsync(dialog)))
                {
                    // The platinum tier is preselected before the membership page is built.
                    membershipTier = "platinum"; Navigate(ShellRoute.Membership);
                }
            }
            finally { trialDialogOpen = false; }
        }
        void AnimatePageNavigation(bool changed)
        {
            // Nothing to animate when the route did not change or the window has no XamlRoot yet.
            if (!changed || Root.XamlRoot == null) return;
            var visual = ElementCompositionPreview.GetElementVisual(PageHost);
            // Stopping both animations and resetting to identity keeps an interrupted transition
            // from leaving the page scaled or faded, and leaves it fully visible when animations
            // are disabled.
            visual.StopAnimation(nameof(Visual.Scale));
            visual.StopAnimation(nameof(Visual.Opacity));
            visual.Scale = Vector3.One; visual.Opacity = 1;
            if (!new UISettings().AnimationsEnabled) return;
            // Scaling around the center: an 800×600 host gets (400, 300, 0), so it grows evenly
            // from 98.5 % to full size.
            visual.CenterPoint = new Vector3((float)PageHost.ActualWidth / 2f, (float)PageHost.ActualHeight / 2f, 0);
            var compositor = visual.Compositor;
            // The control points (.16, 1) and (.3, 1) give a fast start and a slow settle over the
            // 180 ms.
            var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(.16f, 1), new Vector2(.3f, 1));
            var scale = compositor.CreateVector3KeyFrameAnimation();
            scale.Duration = TimeSpan.FromMilliseconds(180);
            scale.InsertKeyFrame(0, new(.985f, .985f, 1));
            scale.InsertKeyFrame(1, Vector3.One, easing);
            var fade = compositor.CreateScalarKeyFrameAnimation();
            fade.Duration = scale.Duration;
            fade.InsertKeyFrame(0, .65f);
            fade.InsertKeyFrame(1, 1, easing);
            visual.StartAnimation(nameof(Visual.Scale), scale);
            visual.StartAnimation(nameof(Visual.Opacity), fade);
        }
        async Task InitializeDesktop()
        {
            // The ready flag is set only after full success, so a run that stopped early can be
            // repeated.
            if (desktopPreferencesReady) return;
            // On a read failure the existing preferences stay in place and only a notice is
            // recorded.
            try { desktopPreferences = await desktopPreferencesStore.ReadAsync(); }
            catch (Exception) { desktopNotice = "设置读取失败，已采用安全默认值。"; }
            // If hotkeysClosed is set after the read, setup stops before touching appearance or
            // the tray.
            if (hotkeysClosed) return;
            ApplyDesktopAppearance();
            // A null process path throws here and ends up as the startup notice.
            try { desktopStartup = new WindowsStartup(Environment.ProcessPath ?? throw new IOException("Executable unavailable.")); }
            catch (Exception) { desktopNotice = "开机启动设置暂时不可用。"; }
            try
            {
                // The icon gets the window handle, an icon path, a fixed GUID, the command
                // callback and a connected-state query. Its failure callback restores the window
                // on the UI thread.
                notificationArea = new NotificationAreaIcon(
                    WindowNative.GetWindowHandle(this), Path.Combine(AppContext.BaseDirectory, "Resources", "byd.ico"),
                    new Guid("f2265d52-97a5-4de9-a7da-298e572b980e"), TrayCommand, () => vpn.Connected,
                    () => DispatcherQueue.TryEnqueue(() => { desktopNotice = "通知区域暂时不可用，窗口已恢复。"; RestoreFromTray(); }));
            }
            catch (Exception) { desktopNotice = "通知区域暂时不可用，关闭窗口将退出应用。"; }
            await InitializeDesktopHotkeys();
            if (hotkeysClosed) return;
            desktopPreferencesReady = true;
            // Re-renders the settings page so notices and loaded preferences appear.
            if (state.Route == ShellRoute.Settings) Navigate(ShellRoute.Settings);
        }
        internal void RestoreFromTray()
        {
            // Picture-in-picture is left first so the restored window shows the browser normally.
            browser?.ExitVideoPictureInPicture();
            AppWindow.Show();
            (AppWindow.Presenter as OverlappedPresenter)?.Restore();
            Activate();
        }
        /// <summary>
        /// Numbers 1–5 map to restore, connect toggle, account page, settings page and quit; others
        /// are ignored. Any exception becomes a notice and restores the window.
        /// </summary>
        void TrayCommand(uint command) => DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                switch (command)
                {
                    case 1: RestoreFromTray(); break;
                    case 2: await ToggleDesktopConnectionAsync(); break;
                    case 3: RestoreFromTray(); Navigate(ShellRoute.Account); break;
                    case 4: RestoreFromTray(); Navigate(ShellRoute.Settings); break;
                    case 5: await QuitDesktop(); break;
                }
            }
            catch (Exception) { desktopNotice = "操作未完成，请重试。"; RestoreFromTray(); }
        });
        async Task ToggleDesktopConnectionAsync()
        {
            // Ignored while a VPN operation is running.
            if (vpn.Busy) return;
            RestoreFromTray();
            if (vpn.Connected) await vpn.DisconnectAsync();
            else
            {
                Navigate(ShellRoute.Vpn);
                // Connecting goes through the page's power button, so the same click handler runs
                // as for a user click, and only when that button exists and is enabled.
                if (vpnPower is { IsEnabled: true }) InvokeButton(vpnPower);
            }
        }
        async Task QuitDesktop()
        {
            // Quitting is refused during an update or VPN operation, and the window is brought
            // back to show why.
            if (updateBusy)
            {
                desktopNotice = "更新进行中，请等待安装器结束。";
                RestoreFromTray();
                return;
            }
            if (vpn.Busy)
            {
                desktopNotice = "VPN 操作进行中，请稍后再退出。";
                RestoreFromTray();
                return;
            }
            // Re-entry guard: a second quit while one is in progress returns at once.
            if (backgroundDownloadClosePending) return;
            explicitQuit = true;
            backgroundDownloadClosePending = true;
            try
            {
                if (vpn.Connected) await vpn.DisconnectAsync();
                if (backgroundDownloads != null)
                    await backgroundDownloads.StopAsync();
                // closingAllowed is set only after the VPN and downloads have stopped, just before
                // Close.
                closingAllowed = true;
                Close();
            }
            catch (Exception)
            {
                // On failure the quit is rolled back; resuming download admission is best effort
                // and its own error is ignored.
                explicitQuit = false;
                try { if (backgroundDownloads != null) await backgroundDownloads.ResumeAdmissionAsync(); }
                catch (Exception) { }
                SetLocalAccountNotice("后台下载或 VPN 尚未停止，请稍后再退出。");
                RestoreFromTray();
                Navigate(ShellRoute.Account);
            }
            finally { backgroundDownloadClosePending = false; }
        }
        static void InvokeButton(Button button)
            => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
        async Task RunStartupAutoConnect()
        {
            // Auto-connect needs the preference, the policy's approval for the current account at
            // the client's clock (UTC now when there is no client), and an idle, disconnected VPN.
            if (!desktopPreferences.AutoConnect || !DesktopAutoConnectPolicy.Allows(account?.Current, accountClient?.Now ?? DateTimeOffset.UtcNow)
                || vpn.Connected || vpn.Busy) return;
            try { await vpn.ConnectAsync(); } catch (Exception) { desktopNotice = "自动连接未成功，可在 VPN 页面重试。"; }
        }
        UIElement SettingsPage()
        {
            var root = new Grid
            {
                ColumnSpacing = 20,
                RowSpacing = 16,
            };
            var sidebar = new StackPanel { Spacing = 6 };
            var content = new StackPanel { Spacing = 16 };
            // The notice sits first in the content and is shared with SettingsView so it can be
            // updated later.
            var notice = LocalText(desktopNotice ?? "", 14, "BydSecondary");
            content.Children.Add(notice);
            var sidebarCard = Card(sidebar, 12);
            var body = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            root.Children.Add(sidebarCard);
            root.Children.Add(body);
            // Below 720 px the sidebar becomes a horizontal strip in row 0 spanning both columns,
            // with the body in row 1, column 0. Otherwise the sidebar fills column 0 across two
            // rows and the body sits in column 1.
            void LayoutSettings()
            {
                var compact = root.ActualWidth < 720;
                sidebarCard.Width = compact ? 304 : 220;
                Grid.SetColumn(body, compact ? 0 : 1);
                Grid.SetRow(body, compact ? 1 : 0);
                Grid.SetColumnSpan(sidebarCard, compact ? 2 : 1);
                Grid.SetRowSpan(sidebarCard, compact ? 1 : 2);
                // The compact layout needs the second row; the wide one keeps the grid's single row.
                root.RowDefinitions.Clear();
                if (compact) { root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); }
                sidebar.Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;
                sidebar.Spacing = compact ? 8 : 6;
                sidebarCard.Padding = compact ? new Thickness(10) : new Thickness(12);
                sidebarCard.VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Stretch;
                foreach (var section in sidebar.Children.OfType<Button>())
                {
                    section.Padding = compact ? new Thickness(14, 8, 14, 8) : new Thickness(14, 10, 14, 10);
                    section.BorderThickness = compact ? new Thickness(0) : new Thickness(0.7);
                }
            }
            root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var sectionButtons = new Dictionary<string, Button>();
            // The view records the current operations generation for its later work.
            var view = new SettingsView { generation = operationsViewGeneration, owner = this, notice = notice, root = root, body = body, content = content, sectionButtons = sectionButtons };
            foreach (var section in new[] { "连接与安全", "搜索与浏览器", "窗口与通用", "快捷键" })
                sidebar.Children.Add(LocalButton(section, () => view.SelectSection(section), true).Tap(x => {
                    x.HorizontalContentAlignment = HorizontalAlignment.Left;
                    x.Padding = new Thickness(14, 8, 14, 8);
                    x.BorderThickness = new Thickness(0);
                    // Section buttons are kept by label so SelectSection can find and highlight
                    // them.
                    sectionButtons[section] = x;
                }));
            sidebar.Children.Add(LocalButton("渠道信息", view.OpenChannel, true));
            sidebar.Children.Add(LocalButton("账号与设备", view.OpenDevices, true));
            sidebar.Children.Add(LocalButton("关于 BYD VPN", view.ShowAbout, true));
            sidebar.Children.Add(LocalButton("检查浏览器更新", view.OpenUpdate, true));
            sidebar.Children.Add(LocalButton("返回个人中心", () => Navigate(ShellRoute.Account), true));
            var settingsGeneration = operationsViewGeneration;
            // On unload, ad blocking is reapplied only when the view marked it ready and no newer
            // operations generation exists; errors are ignored.
            content.Unloaded += async (_, _) =>
            {
                if (!view.adBlockReady || settingsGeneration != operationsViewGeneration) return;
                try { await browser.ReapplyAdBlockAsync(view.adBlockRestored); }
                catch (Exception) { }
            };
            ShowDesktopSettings(view);
            // Before the first layout pass ActualWidth is 0, so the page starts compact until
            // SizeChanged lays it out again.
            LayoutSettings();
            root.SizeChanged += (_, _) => LayoutSettings();
            return root;
        }
        static void PresentSpeedtestProgress(TextBlock status, TextBlock serverName, SpeedtestProgress progress)
        {
            // Bytes become decimal megabytes with at most two decimals: 12,345,678 bytes gives
            // "12.35".
            var size = (progress.Bytes / 1_000_000d).ToString("0.##");
            // The server stage only shows the server when a name is present; otherwise it falls
            // through to the phase lookup.
            if (progress.Stage == SpeedtestStage.SelectedServer && progress.ServerName is { } server)
            {
                SetUserText(serverName, server);
                SetLocalTemplate(status, "服务器：{server} · 已传输 {size} MB",
                    new Dictionary<string, string> { ["server"] = server, ["size"] = size });
                return;
            }
            string phase = progress.Stage switch
            {
                SpeedtestStage.SelectingServer => "选择服务器",
                SpeedtestStage.Download => "下载测速",
                SpeedtestStage.Upload => "上传测速",
                SpeedtestStage.Loss => "检测丢包",
                _ => null,
            };
            // Known stages pass a localized phase label; an unknown stage shows progress.Phase as
            // a plain argument.
            if (phase != null) SetLocalTemplateParts(status, "{phase} · 已传输 {size} MB",
                new Dictionary<string, string> { ["size"] = size }, new Dictionary<string, string> { ["phase"] = phase });
            else SetLocalTemplate(status, "{phase} · 已传输 {size} MB", new Dictionary<string, string>
            {
                ["phase"] = progress.Phase,
                ["size"] = size,
            });
        }
        /// <summary>
        /// Does nothing when no speedtest cancellation source exists.
        /// </summary>
        void CancelSpeedtest() => speedtestCancellation?.Cancel();
    }
}
