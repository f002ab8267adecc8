/*
 * Builds the desktop settings page inside the shell window. Each rebuild clears the content and
 * redraws the cards for the section held in settingsSection. Toggles, combo boxes and buttons
 * either write preferences through SaveDesktopPreferencesAsync or call the account, ad-block and
 * startup services directly. Async results are dropped when the session generation has changed or
 * the page has closed. The desktopSaving flag is shared by all preference controls, so only one
 * write can run at a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;

namespace Gartevan;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the settings page for the given view. It defines local builders that capture the
    /// view, sets view.refresh to them, and runs one refresh at once.
    /// </summary>
    void ShowDesktopSettings(SettingsView view)
    {
        // Rebuilds the page from scratch on every call, so any control state that was not saved is
        // lost. Section buttons are restyled first so that the selected one is highlighted.
        void RefreshSettings()
        {
            foreach (var button in view.sectionButtons)
            {
                var selected = button.Key == settingsSection;
                button.Value.Background = Brush(selected ? "PriralorTint" : "PriralorSurface");
                button.Value.Foreground = Brush(selected ? "PriralorPrimary" : "PriralorSecondary");
            }

            // The notice is re-added after Clear so that messages from ShowNotice survive a
            // rebuild. It is collapsed when its text is null or empty.
            view.content.Children.Clear();
            view.notice.Visibility = string.IsNullOrEmpty(view.notice.Text) ? Visibility.Collapsed : Visibility.Visible;
            view.content.Children.Add(view.notice);
            if (settingsSection == "连接与安全")
            {
                var connection = view.AddCard("连接");
                var startup = false;
                // If reading the startup state throws, the toggle shows off and a notice explains
                // why.
                try { startup = desktopStartup?.Enabled == true; }
                catch (Exception) { view.ShowNotice("开机启动状态读取失败。"); }
                connection.Children.Add(LabeledControl("登录 Windows 时打开", "在当前 Windows 用户登录后启动 PRIRALOR 浏览器。",
                    view.CreateToggle(startup, value =>
                    {
                        desktopStartup!.SetEnabled(value);
                        return Task.CompletedTask;
                    }, desktopStartup is not null)));
                // When no account client exists, the policy is checked against the local UTC
                // clock.
                var autoConnectAllowed = DesktopAutoConnectPolicy.Allows(
                    account?.Current,
                    accountClient?.Now ?? DateTimeOffset.UtcNow);
                connection.Children.Add(LabeledControl("启动后自动连接", autoConnectAllowed
                        ? "使用账号当前线路偏好；普通会员自动极速。"
                        : "仅会员或免费试用进行中可启用；不会自动开始试用。",
                    view.CreateToggle(desktopPreferences.AutoConnect,
                        value => SaveDesktopPreferencesAsync(desktopPreferences with { AutoConnect = value }),
                        autoConnectAllowed || desktopPreferences.AutoConnect)));
                connection.Children.Add(LabeledControl("连接协议", "单一协议，无需选择。", LocalText("VLESS · REALITY", 14)));
                var privacy = view.AddCard("隐私与安全");
                // Checks run in order: unconfirmed status, then disconnected, then routing mode.
                // Any mode other than "global" is treated as split routing.
                var routeState = !vpn.StatusConfirmed ? "状态待确认"
                    : !vpn.Connected ? "连接后生效"
                    : vpn.RoutingMode == "global" ? "当前全局线路已生效" : "当前分流线路已生效";
                privacy.Children.Add(LabeledControl("DNS 与真实 IP 保护",
                    "保护范围由后台下发的线路规则决定；分流不代表所有流量进入隧道。", LocalText(routeState, 14)));
                privacy.Children.Add(LabeledControl("局域网访问",
                    "本地私有网段按后台直连规则访问；没有新增独立开关。", LocalText("遵循线路规则", 14)));
                privacy.Children.Add(LabeledControl("设备与账号", "下线其他设备需确认；本机退出在个人中心处理。",
                    LocalButton("设备管理", () => Navigate(ShellRoute.Devices))));
                var consent = view.AddCard("内容处理同意");
                consent.Children.Add(LocalText(
                    "翻译、识图、语音与智能客服分别征得同意。撤回先在本机生效；上报失败会保留待同步记录。", 14));
                var items = new (string Title, string Purpose)[] {
                    ("网页翻译", "translate"),
                    ("图片识别", "vision"),
                    ("语音输入", "transcribe"),
                    ("智能客服", "support")
                };
                // Each consent row captures its own status text, revoke button and session
                // generation. The async callbacks below therefore update only their own row.
                for (var index = 0; index < items.Length; index++)
                {
                    var item = items[index];
                    // The service keeps each consent under its purpose, the name browser assist grants it by.
                    item.Purpose = BrowserAssistPolicy.Consent(item.Purpose).Purpose;
                    var status = LocalText(account?.Current is null ? "登录后查看" : "正在读取");
                    var revoke = LocalButton("撤回同意", () => { });
                    revoke.IsEnabled = account?.Current is not null;
                    // -1 marks a page built with no account, and no later session generation
                    // matches it.
                    var generation = account?.SessionGeneration ?? -1;
                    var detail = new StackPanel { Spacing = 4 };
                    detail.Children.Add(status);
                    detail.Children.Add(revoke);
                    consent.Children.Add(LabeledControl(item.Title, "仅本账号；重新发送前可再次同意。", detail));
                    // Reads the server's consent state for this purpose. Results that arrive after
                    // the session generation has changed are dropped, so a sign-out or account
                    // switch is not overwritten.
                    async ValueTask RefreshAsync()
                    {
                        if (account?.Current is null)
                        {
                            SetLocalText(status, "登录后查看");
                            revoke.IsEnabled = false;
                            return;
                        }
                        SetLocalText(status, "正在读取");
                        try
                        {
                            var current = await account.Client.ContentConsentAsync(item.Purpose);
                            if (generation != account.SessionGeneration) return;
                            // "granted" and "sending" both count as consented and "revoking" has
                            // its own text. Any other state reads as not consented. Revoke stays
                            // enabled only for "granted".
                            SetLocalText(status, current.State is "granted" or "sending"
                                ? "已同意" : current.State == "revoking" ? "正在撤回" : "未同意");
                            revoke.IsEnabled = current.State == "granted";
                        }
                        catch (Exception)
                        {
                            if (generation == account.SessionGeneration)
                            {
                                SetLocalText(status, "状态读取失败");
                                revoke.IsEnabled = false;
                            }
                        }
                    }
                    // Fire-and-forget: RefreshAsync catches its own exceptions.
                    _ = RefreshAsync();
                    revoke.Click += async (_, _) =>
                    {
                        // This guard sits outside the try, so a stale click skips the finally
                        // refresh as well.
                        if (account is null || generation != account.SessionGeneration) return;
                        // The button is disabled during the request to block double submission.
                        // The finally refresh sets it again from the server state.
                        revoke.IsEnabled = false;
                        try
                        {
                            await account.Client.RevokeContentConsentAsync(item.Purpose);
                            if (generation != account.SessionGeneration) return;
                            // The local voice-input consent is cleared only after the server
                            // revoke succeeds. The notice text depends on whether anything was
                            // reset.
                            var reset = await account.ResetVoiceInputConsentForPurposeAsync(item.Purpose, CancellationToken.None);
                            view.ShowNotice(reset ? "已撤回并清除语音同意" : "已撤回，后续再次发送前会继续询问");
                        }
                        catch (Exception)
                        {
                            if (generation == account.SessionGeneration) view.ShowNotice("撤回失败，请重试。");
                        }
                        finally
                        {
                            // -2 can never equal a captured generation, so no refresh runs once
                            // the account is gone.
                            if (generation == (account?.SessionGeneration ?? -2)) await RefreshAsync();
                        }
                    };
                }
                // The connection section also ends with the general window card.
                AddDesktopGeneral();
                return;
            }
            if (settingsSection == "窗口与通用")
            {
                AddDesktopGeneral();
                return;
            }
            if (settingsSection == "快捷键")
            {
                var hotkeys = view.AddCard("全局快捷键");
                // RefreshSettings is passed as a callback so the hotkey card can trigger a full
                // rebuild.
                AddDesktopHotkeySettings(hotkeys, LabeledControl, view.IsOpen, RefreshSettings, view.ShowNotice);
                var keys = view.AddCard("键盘快捷键");
                foreach (var item in new[] { ("搜索或输入网址", "Ctrl + K"), ("当前标签地址栏", "Ctrl + L"),
                    ("新建标签", "Ctrl + T"), ("新建无痕标签", "Ctrl + Shift + N"), ("关闭当前标签", "Ctrl + W") })
                    keys.Children.Add(LabeledControl(item.Item1, "", Text(item.Item2, 14, "PriralorSecondary")));
                return;
            }
            // Any section not matched above falls through to the ad-block and browsing-data cards.
            var policy = BrowserAdBlock;
            var section = new BrowserDataSection { policy = policy, page = view };
            var ad = view.AddCard("广告屏蔽");
            // Until the first ready check finishes, a loading line replaces the ad-block controls.
            if (!view.adBlockRestored) ad.Children.Add(LocalText("正在读取"));
            else if (!policy.Available) ad.Children.Add(LocalText("广告屏蔽暂时不可用"));
            if (view.adBlockReady)
            {
                ad.Children.Add(LabeledControl("屏蔽网页广告", "规则随应用固定；开关和站点例外只保存在本机。",
                    view.CreateToggle(policy.Preferences.Enabled, policy.SetEnabledAsync, true)));
                ad.Children.Add(LocalText("允许广告的站点", 14, "PriralorInk"));
                if (policy.Preferences.Exceptions.Count == 0)
                    ad.Children.Add(LocalText("没有站点例外"));
            }
            // The Where filter yields no rows until preferences are readable. Ordinal ordering
            // keeps the list stable across rebuilds.
            foreach (var host in policy.Preferences.Exceptions
                .Where(_ => view.adBlockReady).Order(StringComparer.Ordinal))
            {
                var remove = LocalButton("移除例外", () => { });
                remove.IsEnabled = view.adBlockReady;
                // Each row handler holds its host and button, together with the shared section
                // object.
                remove.Click += new AllowedSiteRow { host = host, remove = remove, section = section }.OnRemoveClicked;
                ad.Children.Add(LabeledControl(host, "", remove));
            }
            var license = LocalButton("广告规则与开源许可", () => { });
            license.Click += async (_, _) =>
            {
                // The dialog is skipped if the settings page closed before the click was handled.
                if (!view.IsOpen()) return;
                var dialog = new ContentDialog
                {
                    XamlRoot = Root.XamlRoot,
                    Title = "广告规则与开源许可",
                    Content = AdBlockLicensePanel(),
                    CloseButtonText = "知道了"
                };
                SetLocalDialogTitle(dialog, "广告规则与开源许可");
                SetLocalDialogClose(dialog, "知道了");
                _ = await ShowClientDialogAsync(dialog);
            };
            ad.Children.Add(license);
            var clear = view.AddCard("清除浏览数据");
            clear.Children.Add(LocalText(
                "普通浏览配置的数据可按时间范围清除；收藏、下载文件和 PRIRALOR 登录信息会保留。无痕数据随会话结束释放。", 14));
            var range = new ComboBox { Name = "SettingsClearRange", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var value in new[] { "最近一小时", "最近一天", "最近七天", "全部时间" })
            {
                var item = new ComboBoxItem();
                WindowsClientText.Bind(item, value, (target, text) => ((ComboBoxItem)target).Content = text);
                range.Items.Add(item);
            }
            // The shortest range is preselected, and only history is checked, so a careless click
            // removes the least data.
            range.SelectedIndex = 0;
            BindChoiceText(range);
            clear.Children.Add(range);
            var history = new CheckBox { Name = "SettingsClearHistory", IsChecked = true };
            var cookies = new CheckBox { Name = "SettingsClearCookies", IsChecked = false };
            var cache = new CheckBox { Name = "SettingsClearCache", IsChecked = false };
            SetLocalContent(history, "浏览历史");
            SetLocalContent(cookies, "Cookie 与网站数据");
            SetLocalContent(cache, "缓存文件");
            clear.Children.Add(history);
            clear.Children.Add(cookies);
            clear.Children.Add(cache);
            var clearButton = LocalButton("清除所选数据", () => { });
            (section.range, section.history, section.cookies, section.cache, section.clear) = (range, history, cookies, cache, clearButton);
            clearButton.Click += section.OnClearClicked;
            clear.Children.Add(clearButton);
        }

        // Builds a combo whose items carry codes[i] as Tag and labels[i] as text, so the two
        // arrays must line up by index. It stays disabled while preferences are loading or a save
        // is running.
        ComboBox AppearanceSelector(string id, string[] codes, string[] labels,
            Func<string> read, Func<string, DesktopPreferences> update)
        {
            var combo = new ComboBox
            {
                Tag = id,
                IsEnabled = desktopPreferencesReady && !desktopSaving,
                MinWidth = 160
            };
            for (var index = 0; index < codes.Length; index++)
            {
                var item = new ComboBoxItem { Tag = codes[index] };
                WindowsClientText.Bind(item, labels[index],
                    (target, value) => ((ComboBoxItem)target).Content = value);
                combo.Items.Add(item);
            }
            // IndexOf returns -1 when the stored code is not in codes, and the combo then shows no
            // selection.
            combo.SelectedIndex = Array.IndexOf(codes, read());
            var saving = false;
            BindChoiceText(combo);
            combo.SelectionChanged += new PreferenceComboHandler { combo = combo, read = read, codes = codes, update = update, page = view }.OnSelectionChanged;
            return combo;
        }

        void AddDesktopGeneral()
        {
            var page = view.AddCard("窗口与通用");
            // Hiding to the notification area is offered only when that area is installed, so the
            // window cannot vanish with no icon to restore it.
            var close = new ComboBox
            {
                Tag = "window-close",
                IsEnabled = desktopPreferencesReady && !desktopSaving && notificationArea?.Installed == true,
                MinWidth = 160
            };
            foreach (var text in new[] { "保留在通知区域", "退出应用" })
            {
                var item = new ComboBoxItem();
                WindowsClientText.Bind(item, text,
                    (target, value) => ((ComboBoxItem)target).Content = value);
                close.Items.Add(item);
            }
            // Item order matters: index 0 means CloseToTray is true and index 1 means it is false.
            close.SelectedIndex = desktopPreferences.CloseToTray ? 0 : 1;
            BindChoiceText(close);
            close.SelectionChanged += new CloseBehaviorHandler { close = close, page = view }.OnSelectionChanged;
            page.Children.Add(LabeledControl("关闭窗口时", "通知区域不可用时不会隐藏窗口，以免无法找回。", close));
            page.Children.Add(LocalText(desktopPreferences.CloseToTray
                ? "保留在通知区域；从图标菜单选择退出可断开 VPN 并退出。" : "退出应用；连接中的 VPN 会先断开。", 14));
            page.Children.Add(LabeledControl("界面语言", "切换语言后，导航和设置立即更新。", AppearanceSelector(
                "appearance-language", DesktopAppearance.Languages,
                new[] { "跟随系统", "简体中文", "繁體中文", "English", "Español", "日本語", "한국어" },
                () => desktopPreferences.Language,
                value => desktopPreferences with { Language = value })));
            page.Children.Add(LabeledControl("外观", "浅色、深色或跟随 Windows 系统外观。", AppearanceSelector("appearance-theme",
                DesktopAppearance.Themes, new[] { "跟随系统", "浅色", "深色" },
                () => desktopPreferences.Theme,
                value => desktopPreferences with { Theme = value })));
        }

        // Waits for the ad-block service. It then marks the view restored and rebuilds, unless the
        // page closed in the meantime.
        async Task RestoreAdBlock()
        {
            await BrowserAdBlock.ReadyAsync();
            if (!view.IsOpen()) return;
            view.adBlockRestored = true;
            view.adBlockReady = BrowserAdBlock.PreferencesReadable;
            RefreshSettings();
        }

        view.refresh = () =>
        {
            RefreshSettings();
            // Restoration starts only for the browser section and only while not yet restored, so
            // it runs once per view.
            if (settingsSection == "搜索与浏览器" && !view.adBlockRestored) _ = RestoreAdBlock();
        };
        view.refresh();
    }

    /// <summary>
    /// Saves are not re-entrant: a second call throws instead of queueing. In-memory preferences
    /// change only after the store write succeeds. If the write throws, the flag is reset and
    /// appearance is not reapplied.
    /// </summary>
    async Task SaveDesktopPreferencesAsync(DesktopPreferences value)
    {
        if (desktopSaving) throw new InvalidOperationException("Another preference is being saved.");
        desktopSaving = true;
        try { await desktopPreferencesStore.WriteAsync(value); desktopPreferences = value; desktopNotice = null; }
        finally { desktopSaving = false; }
        ApplyDesktopAppearance();
    }
}
