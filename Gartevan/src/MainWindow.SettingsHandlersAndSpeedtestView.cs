/*
 * Settings-page handlers and the speedtest view's fields and helpers, all nested in MainWindow.
 * Each settings handler holds its control, the SettingsView page and a save or load delegate.
 * Before acting and after every await, each handler checks page.IsOpen(), so work that finishes
 * after the page closes does not touch its controls. Several handlers also check
 * owner.desktopSaving, which works as a shared lock between them; BrowserDataSection sets it while
 * clearing data. SpeedtestView draws the gauge, switches layout by width, and uses IsStillCurrent
 * to throw away results once the operation scope or VPN state has changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Gartevan.Data.Local;
using Gartevan.Data.Platform;
using Gartevan.Data.Services;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
namespace Gartevan;
public sealed partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Saves a desktop on/off preference from a ToggleSwitch; the ignore flag mutes Toggled events
    /// caused by code rather than by the user.
    /// </summary>
    private sealed class DesktopToggleHandler
    {
        public bool ignore;
        public ToggleSwitch toggle;
        public Func<bool, Task> save;
        public SettingsView page;

        internal async void OnToggled(object sender, RoutedEventArgs e)
        {
            if (ignore || !page.IsOpen())
            {
                return;
            }
            // While another desktop save holds the lock, this flip is not saved; the page re-syncs
            // its controls instead.
            if (page.owner.desktopSaving)
            {
                page.RefreshControls();
                return;
            }
            // The value is read before the await so the save uses the state the user picked.
            bool isOn = toggle.IsOn;
            toggle.IsEnabled = false;
            try
            {
                await save(isOn);
            }
            catch (Exception)
            {
                if (page.IsOpen())
                {
                    page.ShowNotice("保存失败，请重试。");
                }
            }
            finally
            {
                // RefreshControls may set IsOn in code, which raises Toggled again; ignore is true
                // for that span so the event returns early instead of starting a second save.
                ignore = true;
                if (page.IsOpen())
                {
                    page.RefreshControls();
                }
                ignore = false;
            }
        }
    }

    /// <summary>
    /// One consent row; accountGeneration is the account SessionGeneration captured when the row
    /// was built, so results from a later session are not shown here.
    /// </summary>
    private sealed class AssistConsentRow
    {
        public (string, string) item;
        public int accountGeneration;
        public TextBlock status;
        public Button revoke;
        public SettingsView page;

        internal async Task RefreshStatusAsync()
        {
            try
            {
                if (page.owner.account is null)
                {
                    return;
                }
                bool granted = await page.owner.account.BrowserAssistConsentAsync(
                    item.Item2, default);
                // The generation is checked after the await: if the account session changed while
                // the query ran, its result is dropped.
                if (page.IsOpen() &&
                    page.owner.account.SessionGeneration == accountGeneration)
                {
                    SetLocalText(status, granted ? "已同意" : "未同意或待同步");
                }
            }
            catch (Exception)
            {
                // The failure text is shown whenever the page is open, even if the session
                // generation has changed.
                if (page.IsOpen())
                {
                    SetLocalText(status, "读取失败，请重试");
                }
            }
        }

        internal async void OnRevokeClicked(object sender, RoutedEventArgs e)
        {
            // Revoking is refused outright if the row belongs to an earlier session.
            if (page.owner.account is null || !page.IsOpen() ||
                page.owner.account.SessionGeneration != accountGeneration)
            {
                return;
            }
            revoke.IsEnabled = false;
            try
            {
                try
                {
                    // The generation goes along with the request, so the account layer also
                    // receives the session this revoke was made for.
                    await page.owner.account.SetBrowserAssistConsentAsync(
                        item.Item2, false, accountGeneration, default);
                    if (page.IsOpen())
                    {
                        page.ShowNotice("已撤回此项内容处理同意。");
                    }
                }
                catch (Exception)
                {
                    if (page.IsOpen())
                    {
                        page.ShowNotice("撤回同步未完成；请重试。已保存的本机撤回会继续阻止上传。");
                    }
                }
            }
            finally
            {
                // The button is turned back on and the status re-read only when the session still
                // matches; otherwise the row stays disabled.
                if (page.IsOpen() &&
                    page.owner.account.SessionGeneration == accountGeneration)
                {
                    revoke.IsEnabled = true;
                    await RefreshStatusAsync();
                }
            }
        }
    }

    /// <summary>
    /// Clears ordinary WebView2 profile data chosen by three check boxes and a time range, after a
    /// confirmation dialog.
    /// </summary>
    private sealed class BrowserDataSection
    {
        public BrowserAdBlockService policy;
        public CheckBox history;
        public CheckBox cookies;
        public CheckBox cache;
        public Button clear;
        public ComboBox range;
        public SettingsView page;

        internal void OnClearClicked(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded; errors from the clear step are caught and reported
            // inside the method.
            _ = ClearBrowsingDataAsync();
        }

        internal async Task ClearBrowsingDataAsync()
        {
            if (page.owner.desktopSaving || !page.IsOpen())
            {
                return;
            }
            // Each checked box adds one flag, e.g. history and cache checked gives BrowsingHistory
            // | DiskCache; AllSite is what the cookies box adds.
            CoreWebView2BrowsingDataKinds kinds = 0;
            if (history.IsChecked.GetValueOrDefault())
            {
                kinds |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
            }
            if (cookies.IsChecked.GetValueOrDefault())
            {
                kinds |= CoreWebView2BrowsingDataKinds.AllSite;
            }
            if (cache.IsChecked.GetValueOrDefault())
            {
                kinds |= CoreWebView2BrowsingDataKinds.DiskCache;
            }
            // With nothing checked, a notice is shown and no dialog opens.
            if (kinds == 0)
            {
                page.ShowNotice("请选择要清除的数据。");
                return;
            }
            // If any other account, promotion, trial, checkout or operations dialog is open, the
            // request is dropped without a notice, so dialogs are never stacked.
            if (page.owner.operationsDialog is not null ||
                page.owner.promotionDialogOpen ||
                page.owner.trialDialogOpen ||
                page.owner.checkoutDialogOpen)
            {
                return;
            }
            StackPanel panel = new()
            {
                Width = 360,
                Spacing = 16,
                Padding = new Thickness(28)
            };
            panel.Children.Add(LocalText(
                "清除浏览数据？",
                19,
                "BydInk"));
            // The extra warning about sign-ins appears only when the cookies box is checked.
            panel.Children.Add(LocalText(
                cookies.IsChecked.GetValueOrDefault()
                    ? "将清除所选时间段的浏览数据。网站登录状态可能失效；收藏和下载文件会保留。"
                    : "将清除所选时间段的浏览数据。收藏和下载文件会保留。",
                14,
                "BydSecondary"));
            ContentDialog clearDialog = new()
            {
                XamlRoot = page.owner.Root.XamlRoot,
                Title = "清除浏览数据？",
                Content = panel,
                PrimaryButtonText = "确认清除",
                CloseButtonText = "取消"
            };
            SetLocalDialogTitle(clearDialog, "清除浏览数据？");
            SetLocalDialogPrimary(clearDialog, "确认清除");
            SetLocalDialogClose(clearDialog, "取消");
            (Button primary, Button close) = page.owner.FinishDesignDialog(
                clearDialog, panel, false, false);
            SetLocalContent(primary, "确认清除");
            SetLocalContent(close, "取消");
            // Registering the dialog in operationsDialog makes the guard above block other
            // dialogs; the finally clears it only if it still points at this dialog, so a newer
            // one is left in place.
            page.owner.operationsDialog = clearDialog;
            bool confirmed;
            try
            {
                ContentDialogResult result =
                    await page.owner.ShowAccountDialogAsync(clearDialog);
                confirmed = IsDesignPrimary(clearDialog, result);
            }
            finally
            {
                if (page.owner.operationsDialog == clearDialog)
                {
                    page.owner.operationsDialog = null;
                }
            }
            // The dialog can close while the page is closing; nothing is cleared then.
            if (!confirmed || !page.IsOpen())
            {
                return;
            }
            // The lock is taken only after confirmation, and every input is disabled so the kinds
            // and range cannot change mid-clear.
            page.owner.desktopSaving = true;
            clear.IsEnabled = false;
            range.IsEnabled = false;
            history.IsEnabled = false;
            cookies.IsEnabled = false;
            cache.IsEnabled = false;
            try
            {
                DateTime now = DateTime.UtcNow;
                // Index 0 is one hour back, 1 one day, 2 seven days; any other index, including -1
                // for no selection, gives null. E.g. at 12:00 UTC, index 1 gives since = 12:00 the
                // previous day.
                DateTime? since = range.SelectedIndex switch
                {
                    0 => now.AddHours(-1),
                    1 => now.AddDays(-1),
                    2 => now.AddDays(-7),
                    _ => null
                };
                await page.owner.ClearOrdinaryProfileAsync(
                    kinds, since, now, page.root);
                if (page.IsOpen())
                {
                    page.ShowNotice("所选浏览数据已清除。");
                }
            }
            catch (OperationCanceledException)
            {
                if (page.IsOpen())
                {
                    page.ShowNotice("已取消清除。");
                }
            }
            catch (Exception)
            {
                if (page.IsOpen())
                {
                    page.ShowNotice("清除未完成，请重试。");
                }
            }
            finally
            {
                // The lock is always released; the inputs are re-enabled only if the page is still
                // open.
                page.owner.desktopSaving = false;
                if (page.IsOpen())
                {
                    clear.IsEnabled = true;
                    range.IsEnabled = true;
                    history.IsEnabled = true;
                    cookies.IsEnabled = true;
                    cache.IsEnabled = true;
                }
            }
        }
    }

    /// <summary>
    /// A row in the allowed-sites list; removing it sets the host to not allowed through the
    /// section's ad-block policy.
    /// </summary>
    private sealed class AllowedSiteRow
    {
        public string host;
        public Button remove;
        public BrowserDataSection section;

        internal async void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            if (!section.page.IsOpen())
            {
                return;
            }
            remove.IsEnabled = false;
            try
            {
                await section.policy.SetSiteAllowedAsync(host, false);
            }
            catch (Exception)
            {
                if (section.page.IsOpen())
                {
                    section.page.ShowNotice("保存失败，请重试。");
                }
            }
            finally
            {
                // RefreshControls runs after success and after failure, so the list reflects the
                // stored policy either way.
                if (section.page.IsOpen())
                {
                    section.page.RefreshControls();
                }
            }
        }
    }

    /// <summary>
    /// Saves a string-coded preference; each ComboBoxItem's Tag is a code, codes is in item order,
    /// read returns the stored code and update builds the new preferences.
    /// </summary>
    private sealed class PreferenceComboHandler
    {
        public bool saving;
        public ComboBox combo;
        public Func<string> read;
        public string[] codes;
        public Func<string, DesktopPreferences> update;
        public SettingsView page;

        internal async void OnSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // The code == read() test, together with the saving flag, makes the programmatic
            // SelectedIndex resets below return here instead of saving again.
            if (saving || !page.IsOpen() ||
                combo.SelectedItem is not ComboBoxItem item ||
                item.Tag is not string code ||
                code == read())
            {
                return;
            }
            saving = true;
            combo.IsEnabled = false;
            try
            {
                if (page.owner.desktopSaving)
                {
                    // Array.IndexOf gives -1 when the stored code is missing from codes, which
                    // leaves the combo with no selection.
                    combo.SelectedIndex = Array.IndexOf(codes, read());
                    return;
                }
                await page.owner.SaveDesktopPreferencesAsync(update(code));
            }
            catch (Exception)
            {
                combo.SelectedIndex = Array.IndexOf(codes, read());
                page.ShowNotice("保存失败，请重试。");
            }
            finally
            {
                saving = false;
                // The combo is re-enabled only if preferences are loaded and no other save holds
                // the lock.
                combo.IsEnabled = page.owner.desktopPreferencesReady &&
                    !page.owner.desktopSaving;
            }
        }
    }

    /// <summary>
    /// Saves the close-window behaviour, where combo index 0 stands for CloseToTray.
    /// </summary>
    private sealed class CloseBehaviorHandler
    {
        public ComboBox close;
        public SettingsView page;

        internal async void OnSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Ignores the programmatic initial selection and any choice equal to the stored
            // setting.
            // Index 0 means close to tray; when the selection already matches the stored
            // CloseToTray value, including the programmatic sync in RefreshControls, nothing is
            // saved.
            if (!page.IsOpen() || close.SelectedIndex < 0 ||
                (close.SelectedIndex == 0) == page.owner.desktopPreferences.CloseToTray)
            {
                return;
            }
            // A real change made while another save runs is not saved; RefreshControls puts the
            // combo back in line with the stored setting.
            if (page.owner.desktopSaving)
            {
                page.RefreshControls();
                return;
            }
            close.IsEnabled = false;
            try
            {
                // The with expression copies the current preferences with only CloseToTray
                // changed.
                await page.owner.SaveDesktopPreferencesAsync(page.owner.desktopPreferences with
                {
                    CloseToTray = close.SelectedIndex == 0
                });
            }
            catch (Exception)
            {
                if (page.IsOpen())
                {
                    page.ShowNotice("保存失败，请重试。");
                }
            }
            finally
            {
                if (page.IsOpen())
                {
                    page.RefreshControls();
                }
            }
        }
    }

    private sealed partial class SpeedtestView
    {
        public Line needle;
        public PathGeometry progressTrack;
        public Point start;
        public SpeedtestHistory history;
        public OperationsScope scope;
        public MainWindow owner;
        public StackPanel rows;
        public VpnController controller;
        public bool throughVpn;
        public string nodeId;
        public bool busy;
        public Button clear;
        public bool acceptingProgress;
        public Button action;
        public List<TextBlock> fields;
        public TextBlock number;
        public TextBlock status;
        public string routingMode;
        public TextBlock budget;
        public TextBlock serverName;
        public StackPanel root;
        public Grid split;
        public StackPanel side;

        /// <summary>
        /// Maps speed to a 270-degree arc starting at 135 degrees: speed is clamped to 0–1000 and
        /// scaled by 0.27, so 500 gives a sweep of 135 and the needle tip is drawn at 270 degrees,
        /// radius 150.
        /// </summary>
        internal void SetGauge(double speed)
        {
            double sweep = Math.Clamp(speed, 0, 1000) * 0.27;
            Point tip = PolarPoint(135 + sweep, 150);
            needle.X2 = tip.X;
            needle.Y2 = tip.Y;
            progressTrack.Figures.Clear();
            // At zero sweep the needle is still moved, but the progress track stays empty.
            if (sweep <= 0)
            {
                return;
            }
            PathFigure figure = new() { StartPoint = start };
            // One line segment per 3 degrees, rounded up, approximates the arc: a sweep of 135
            // gives 45 segments, and a sweep of 0.27 gives 1.
            int steps = Math.Max(1, (int)Math.Ceiling(sweep / 3));
            for (int step = 1; step <= steps; step++)
            {
                figure.Segments.Add(new LineSegment
                {
                    Point = PolarPoint(135 + sweep * step / steps, 150)
                });
            }
            progressTrack.Figures.Add(figure);
        }

        /// <summary>
        /// True only while the operation scope is current and the VPN connection state, node,
        /// routing mode and confirmed status still match what the run captured.
        /// </summary>
        internal bool IsStillCurrent() =>
            owner.OperationsCurrent(scope) &&
            controller.Connected == throughVpn &&
            controller.NodeId == nodeId &&
            controller.RoutingMode == routingMode &&
            controller.StatusConfirmed;

        /// <summary>
        /// The transport's clock uses the account client's time when a client exists, otherwise
        /// local UTC.
        /// </summary>
        internal SpeedtestTransport CreateTransport() =>
            new SpeedtestTransport(
                null,
                () => owner.accountClient?.Now ?? DateTimeOffset.UtcNow);

        internal void StartRun()
        {
            _ = RunSpeedtestAsync();
        }

        internal void StartClear()
        {
            _ = ClearHistoryAsync();
        }

        internal async Task ClearHistoryAsync()
        {
            // The guard skips clearing during a run, for a stale scope, or when the clear button
            // is missing or already disabled, which also blocks double clicks.
            if (busy || !owner.OperationsCurrent(scope) ||
                clear is null || !clear.IsEnabled)
            {
                return;
            }
            clear.IsEnabled = false;
            action.IsEnabled = false;
            try
            {
                await history.ClearAsync(scope.Uid, default);
                // History is reloaded only if the VPN state and scope have not changed during the
                // clear.
                if (IsStillCurrent())
                {
                    await LoadHistoryAsync();
                }
            }
            catch (Exception)
            {
                if (IsStillCurrent())
                {
                    SetLocalText(status, "清空记录失败，请重试。");
                }
            }
            finally
            {
                // Both buttons are re-enabled even if the scope has changed meanwhile.
                clear.IsEnabled = true;
                action.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the grid on every call: under 920 px wide the side panel sits in a second row
        /// under the main column; otherwise it takes a fixed 320 px column on the right.
        /// </summary>
        internal void ApplyLayout()
        {
            bool narrow = root.ActualWidth < 920;
            split.ColumnDefinitions.Clear();
            split.RowDefinitions.Clear();
            split.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (narrow)
            {
                split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            else
            {
                split.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(320)
                });
            }
            Grid.SetColumn(side, narrow ? 0 : 1);
            Grid.SetRow(side, narrow ? 1 : 0);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyLayout();
        }

        internal void OpenNodes()
        {
            if (!busy)
            {
                owner.Navigate(ShellRoute.Nodes);
            }
        }

        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // History loads only when the scope has a non-empty Uid.
            if (scope.Uid.Length > 0)
            {
                await LoadHistoryAsync();
            }
        }

        internal void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // Cancelling only acts when the window's current operations view is still the one this
            // view was created for.
            if (owner.operationsViewGeneration == scope.View)
            {
                owner.CancelSpeedtest();
            }
        }
    }
}
