/*
 * Builds and drives two pages of the main window: a devices page and a messages page. The devices
 * page loads the account's signed-in devices and renders a quota card with one row per device. It
 * lets the user sign out chosen devices after a confirmation dialog. Its load and revoke paths
 * share one busy flag and disable the controls and list panels while they run; both recheck
 * owner.OperationsCurrent(scope) after each await so a result for an outdated scope is not stored
 * or shown, and both end in owner.CheckOperationsPageEnd(scope). Rendering reads only the cached
 * data field, so a load or revoke sets that field before redrawing. The messages page switches its
 * split grid between side-by-side and stacked layouts.
 */
using System.Globalization;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Gartevan;

public sealed partial class MainWindow
{
    private sealed partial class DevicesPageState
    {
        /// <summary>
        /// Fetches the device list for the scope's session and redraws it. Returns at once if a
        /// load or revoke is already running or the scope fails OperationsCurrent, so repeated
        /// refresh clicks do not start overlapping requests.
        /// </summary>
        internal async Task LoadAndShowAccountDevices()
        {
            if (this.busy || !this.owner.OperationsCurrent(this.scope))
            {
                return;
            }
            // Set before the first await, so a second call arriving while the request is pending
            // sees busy and exits.
            this.busy = true;
            this.controls.IsEnabled = false;
            this.list.IsEnabled = false;
            SetLocalText(this.notice, "正在读取已登录设备…");
            try
            {
                AccountDevices value = await this.owner.account.DevicesAsync(this.scope.Session);
                // The scope can stop being current during the await; in that case the result is
                // dropped rather than stored or rendered.
                if (this.owner.OperationsCurrent(this.scope))
                {
                    this.data = value;
                    SetUserText(this.notice, "");
                    this.RenderAccountDevices();
                }
            }
            catch (Exception ex)
            {
                // On failure the previously loaded data is kept and only the notice changes,
                // showing the text produced by AccountError.
                if (this.owner.OperationsCurrent(this.scope))
                {
                    SetLocalText(this.notice, AccountError(ex));
                }
            }
            finally
            {
                // Runs on the success, failure and outdated-scope paths alike, so busy and the
                // panel enablement are restored however the request ended.
                this.owner.CheckOperationsPageEnd(this.scope);
                this.busy = false;
                this.controls.IsEnabled = true;
                this.list.IsEnabled = true;
            }
        }

        /// <summary>
        /// Entry point for callers that do not await. Exceptions from the request are caught inside
        /// the load, so discarding the task only loses its completion signal.
        /// </summary>
        internal void StartLoadAccountDevices()
        {
            _ = this.LoadAndShowAccountDevices();
        }

        /// <summary>
        /// async void because this is a click handler; the busy guard inside the load ignores
        /// clicks that arrive while a load is running.
        /// </summary>
        internal async void OnRefreshAccountDevicesClick(object sender, RoutedEventArgs e)
        {
            await this.LoadAndShowAccountDevices();
        }

        /// <summary>
        /// Rebuilds all three panels from data. Clearing first means a null data, such as after a
        /// failed reload, leaves the panels empty.
        /// </summary>
        internal void RenderAccountDevices()
        {
            this.quota.Children.Clear();
            this.list.Children.Clear();
            this.controls.Children.Clear();
            if (this.data == null)
            {
                return;
            }
            this.quota.Children.Add(LocalText("已登录设备", 16, "BydInk"));
            this.quota.Children.Add(LocalTemplate("{count} / {limit} 台", new Dictionary<string, string>
            {
                ["count"] = this.data.Devices.Count.ToString(CultureInfo.InvariantCulture),
                ["limit"] = this.data.DeviceLimit.ToString(CultureInfo.InvariantCulture)
            }, 24, "BydInk"));
            // Value is capped at DeviceLimit so the bar stays within its range. For example, 3
            // devices with a limit of 2 shows a full bar while the text above still reads 3 / 2.
            this.quota.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = this.data.DeviceLimit,
                Value = Math.Min(this.data.DeviceLimit, this.data.Devices.Count),
                Height = 8,
                Foreground = Brush("BydPrimary")
            });
            this.quota.Children.Add(LocalText("新设备登录超出上限时，会下线最久没使用的设备。VPN 连接也计入使用时间。", 14, "BydSecondary"));
            // Stores the tier on the owner before navigating to the membership route.
            Button membership = this.owner.LocalBusinessButton("查看铂金权益 · 同时登录 2 台", () =>
            {
                this.owner.membershipTier = "platinum";
                this.owner.Navigate(ShellRoute.Membership);
            }, false);
            this.quota.Children.Add(membership);
            foreach (AccountDevice device in this.data.Devices)
            {
                StackPanel rowDetail = new() { Spacing = 4 };
                // Picks one of three labels. Without a model it shows a generic label that marks
                // the current device; with a model it shows a templated label for the current
                // device and the plain model text for any other device.
                rowDetail.Children.Add(string.IsNullOrEmpty(device.Model) ? LocalText(device.IsCurrent ? "设备 · 本机" : "设备", 16, "BydInk") : (device.IsCurrent ? LocalTemplate("{model} · 本机", "model", device.Model, 16, "BydInk") : Text(device.Model, 16, "BydInk")));
                rowDetail.Children.Add(LocalTemplate("{platform} · {os} · 应用 {version}", new Dictionary<string, string>
                {
                    ["platform"] = device.Platform,
                    ["os"] = device.OsVersion,
                    ["version"] = device.AppVersion
                }, 13, "BydSecondary"));
                // Both times are converted to local time; the last-active value includes hours and
                // minutes, while the first sign-in shows only the date.
                rowDetail.Children.Add(LocalTemplate("最近使用 {recent} · 首次登录 {first}", new Dictionary<string, string>
                {
                    ["recent"] = device.LastActiveAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    ["first"] = device.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd")
                }, 13, "BydSecondary"));
                // Three columns: a fixed 44-pixel icon tile, the detail stack taking the remaining
                // width, and the action button sized to its content.
                Grid row = new() { ColumnSpacing = 14, Padding = new Thickness(0, 14, 0, 14), BorderBrush = Brush("BydLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new Border
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(13),
                    Background = Brush("BydTint"),
                    Child = new Image { Width = 22, Height = 22, Source = new SvgImageSource(new Uri("ms-appx:///Resources/Icons/AccountDevices.svg")) }
                });
                Grid.SetColumn(rowDetail, 1);
                row.Children.Add(rowDetail);
                // Each row's button signs out only that device, through the same confirmation path
                // as the bulk button. The current device's button is disabled, so the session in
                // use cannot be signed out from its own row.
                Button action = this.owner.LocalBusinessButton(device.IsCurrent ? "当前设备" : "下线", () => this.ConfirmRevokeAsync([device]), false);
                action.IsEnabled = !device.IsCurrent;
                action.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(action, 2);
                row.Children.Add(action);
                this.list.Children.Add(row);
            }
            if (this.data.Devices.Count == 0)
            {
                this.list.Children.Add(LocalText("暂无已登录设备，请刷新。", 14, "BydSecondary"));
            }
            // Non-current devices are captured when the panels render; the bulk button acts on
            // this array until the next render rebuilds it.
            AccountDevice[] others = [.. this.data.Devices.Where(x => !x.IsCurrent)];
            Button all = this.owner.LocalBusinessButton("下线全部其他设备", () => this.ConfirmRevokeAsync(others), false);
            all.IsEnabled = others.Length > 0;
            this.controls.Children.Add(all);
        }

        /// <summary>
        /// Asks for confirmation, then signs out each target device one request at a time. Does
        /// nothing when busy, when the scope is not current, when the list is empty, or when any
        /// other owner dialog is open (operations, promotion, trial or checkout), so two dialogs
        /// are not stacked.
        /// </summary>
        internal async Task ConfirmRevokeAsync(IReadOnlyList<AccountDevice> targets)
        {
            if (this.busy || !this.owner.OperationsCurrent(this.scope) || targets.Count == 0 || this.owner.operationsDialog != null || this.owner.promotionDialogOpen || this.owner.trialDialogOpen || this.owner.checkoutDialogOpen)
            {
                return;
            }
            // A single target with a model gets a title with a model placeholder, and a single
            // target without one gets a fixed title. Several targets get a count placeholder.
            // values carries the one matching key; for example, three targets give count = "3".
            string title = targets.Count == 1 ? (string.IsNullOrEmpty(targets[0].Model) ? "下线此设备？" : "下线「{model}」？") : "下线其他 {count} 台设备？";
            Dictionary<string, string> values = new() { [targets.Count == 1 ? "model" : "count"] = targets.Count == 1 ? targets[0].Model : targets.Count.ToString(CultureInfo.InvariantCulture) };
            StackPanel content = new() { MaxWidth = 380, Spacing = 16, Padding = new Thickness(28) };
            TextBlock heading = LocalTemplate(title, values, 19, "BydInk");
            heading.TextAlignment = TextAlignment.Center;
            content.Children.Add(heading);
            TextBlock detail = LocalText("这些设备的登录会话将失效。VPN 会在收到下线状态后断开；本机保持登录。", 14, "BydSecondary");
            detail.TextAlignment = TextAlignment.Center;
            content.Children.Add(detail);
            ContentDialog dialog = new()
            {
                XamlRoot = this.owner.Root.XamlRoot,
                Title = title,
                Content = content,
                PrimaryButtonText = "确认下线",
                CloseButtonText = "取消"
            };
            // The dialog is created with the placeholder title and receives the localized title
            // filled from values here.
            SetLocalDialogTitle(dialog, title, values);
            (Button primaryButton, Button closeButton) = this.owner.FinishDesignDialog(dialog, content, false, false);
            SetLocalContent(primaryButton, "确认下线");
            SetLocalContent(closeButton, "取消");
            dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(28);
            // Registering the dialog on the owner lets this method's own guard, and other checks
            // of operationsDialog, see that a dialog is open.
            this.owner.operationsDialog = dialog;
            ContentDialogResult result;
            try
            {
                result = await this.owner.ShowAccountDialogAsync(dialog);
            }
            finally
            {
                // Clears the slot only if it still holds this dialog, so a dialog registered
                // elsewhere in the meantime stays in place.
                if (this.owner.operationsDialog == dialog)
                {
                    this.owner.operationsDialog = null;
                }
            }
            // Cancel, close, or a scope change while the dialog was open ends here without sending
            // any request.
            if (!IsDesignPrimary(dialog, result) || !this.owner.OperationsCurrent(this.scope))
            {
                return;
            }
            this.busy = true;
            this.controls.IsEnabled = false;
            this.list.IsEnabled = false;
            int kicked = 0;
            int failed = 0;
            try
            {
                // Devices are signed out in sequence. A failure for one device is counted and the
                // loop goes on with the rest; for example, 3 targets with one error report 2
                // signed out and 1 failed.
                foreach (AccountDevice device in targets)
                {
                    // If the scope is no longer current the method returns mid-loop; the finally
                    // block still resets busy, but no reload or notice follows.
                    if (!this.owner.OperationsCurrent(this.scope))
                    {
                        return;
                    }
                    try
                    {
                        await this.owner.account.KickDeviceAsync(device.Id, this.scope.Session);
                        kicked++;
                    }
                    catch (Exception)
                    {
                        if (!this.owner.OperationsCurrent(this.scope))
                        {
                            return;
                        }
                        failed++;
                    }
                }
                if (!this.owner.OperationsCurrent(this.scope))
                {
                    return;
                }
                try
                {
                    // Reloads the list so signed-out devices disappear. Here data is assigned
                    // before the currency check, unlike in the initial load.
                    this.data = await this.owner.account.DevicesAsync(this.scope.Session);
                    if (this.owner.OperationsCurrent(this.scope))
                    {
                        this.RenderAccountDevices();
                    }
                }
                catch (Exception)
                {
                    // A failed reload clears data and empties the quota and list panels, so rows
                    // with action buttons for devices that may already be gone are not left on
                    // screen.
                    if (this.owner.OperationsCurrent(this.scope))
                    {
                        this.data = null;
                        this.list.Children.Clear();
                        this.quota.Children.Clear();
                    }
                }
                if (this.owner.OperationsCurrent(this.scope))
                {
                    // The notice is set whether or not the reload succeeded; only the second
                    // template uses the failed count.
                    SetLocalTemplate(this.notice, failed == 0 ? "已下线 {count} 台设备。" : "已下线 {count} 台，{failed} 台未完成，请刷新后重试。", new Dictionary<string, string>
                    {
                        ["count"] = kicked.ToString(CultureInfo.InvariantCulture),
                        ["failed"] = failed.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
            finally
            {
                // Same cleanup as the load path, running on every exit, including the early
                // returns inside the loop.
                this.owner.CheckOperationsPageEnd(this.scope);
                this.busy = false;
                this.controls.IsEnabled = true;
                this.list.IsEnabled = true;
            }
        }
    }

    private sealed partial class MessagesPageState
    {
        public Grid split;

        public Grid root;

        public Border detailCard;

        public bool busy;

        public MainWindow owner;

        public OperationsScope scope;

        public OperationsStack tools;

        public TextBlock notice;

        public string cursor;

        public List<OperationsContent> content;

        public StackPanel list;

        public StackPanel detail;

        public string category;

        public string filter;

        public string selected;

        public ComboBox categories;

        /// <summary>
        /// Recomputes the split grid from the root's current width. At 820 or wider it uses a
        /// 400-pixel column beside a star column in one row, with the detail card in the second
        /// column. Below that it uses one star column with two equal star rows, with the detail
        /// card in the second row. Definitions are cleared first so repeated calls do not
        /// accumulate columns or rows.
        /// </summary>
        internal void ApplySplitLayout()
        {
            this.split.ColumnDefinitions.Clear();
            this.split.RowDefinitions.Clear();
            // For example, an ActualWidth of 819 gives the stacked layout and 820 the side-by-side
            // one.
            bool narrow = this.root.ActualWidth < 820;
            this.split.ColumnDefinitions.Add(new ColumnDefinition { Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(400) });
            if (!narrow)
            {
                this.split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            this.split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            if (narrow)
            {
                this.split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            Grid.SetColumn(this.detailCard, narrow ? 0 : 1);
            Grid.SetRow(this.detailCard, narrow ? 1 : 0);
        }
    }
}
