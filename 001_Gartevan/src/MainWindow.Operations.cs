using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;
using Gartevan.Data.Account;
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;
using Gartevan.Domain.Rules;
using Gartevan.Presentation.DesignSystem;
using Gartevan.Presentation.Support;
using Gartevan.Presentation.Shell;
using Windows.ApplicationModel.DataTransfer;

namespace Gartevan;

public sealed partial class MainWindow
{
    private sealed class DevicesPage
    {
        public bool busy;
        public MainWindow owner;
        public OperationsScope scope;
        public OperationsStack controls;
        public OperationsStack list;
        public TextBlock notice;
        public AccountDevices data;
        public StackPanel quota;

        /// <summary>
        /// Loads the devices, then fully rebuilds the controls and the cards. Every branch ends
        /// with ApplyClientContent so localized text is applied.
        /// </summary>
        internal async Task LoadDevicesAsync()
        {
            try { data = await owner.account.DevicesAsync(scope.Session); }
            catch (ApiException error)
            {
                // The account or view may have changed during the request. Stale results and
                // errors are discarded.
                if (!owner.OperationsCurrent(scope)) return;
                controls.Children.Clear();
                list.Children.Clear();
                controls.Children.Add(owner.LocalText(AppCopy.Text("device_load_failed", "设备状态暂时不可用"), "Headline"));
                controls.Children.Add(owner.LocalActionRow(new Dictionary<string, RoutedEventHandler>
                {
                    [owner.clientLabels.TryGetValue("list_refresh.label", out string? refreshLabel)
                        ? refreshLabel : "重新读取"] = (_, _) => owner.LoadDevices().Detach()
                }));
                list.Children.Add(notice);
                notice.Text = error.UserMessage;
                owner.ApplyClientContent();
                return;
            }
            if (!owner.OperationsCurrent(scope)) return;
            controls.Children.Clear();
            list.Children.Clear();
            Grid remove = owner.DesignButton(AppCopy.Text("device_clear", "全部移除"), true);
            remove.HorizontalAlignment = HorizontalAlignment.Left;
            // A server clear decision, when present, overrides the local rule. Otherwise clearing
            // is allowed when any device other than the current one exists.
            bool usesServerAction = data.ClearAvailable?.HasDecision == true;
            bool clearable = data.ClearAvailable?.Available ?? data.Devices.Any(device => !device.Current);
            // With a server-driven clear, the button also stays enabled when a device carries the
            // same action id.
            remove.IsEnabled = clearable || (usesServerAction &&
                data.Devices.Any(device => device.Action?.Id == data.ClearAvailable!.Value.ActionId));
            remove.PointerPressed += (_, _) =>
            {
                // Rechecks the scope and the enabled state at click time, because the page may
                // have gone stale since it was built.
                if (!owner.OperationsCurrent(scope) || !remove.IsEnabled) return;
                if (usesServerAction)
                {
                    owner.ExecuteAccountAction(data.ClearAvailable!.Value.ActionId, new Dictionary<string, string>());
                    return;
                }
                // The local fallback never includes the current device in a bulk remove.
                owner.RemoveTargets(data.Devices.Where(device => !device.Current).ToArray(),
                    AppCopy.Text("device_clear", "全部移除"), null);
            };
            controls.Children.Add(remove);
            list.Children.Add(notice);
            if (data.Devices.Count == 0)
            {
                SetUserText(notice, AppCopy.Text("device_empty", "没有绑定设备"));
                owner.ApplyClientContent();
                return;
            }
            foreach (AccountDevice device in data.Devices)
            {
                Border card = new() { Background = Brush("PriralorSurface"), CornerRadius = new(22),
                    BorderThickness = new(2), BorderBrush = Brush("PriralorLine"), Padding = new(16) };
                StackPanel row = new() { Spacing = 6 };
                StackPanel badges = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (device.Current) badges.Children.Add(owner.LocalBadge(AppCopy.Text("device_current", "当前设备")));
                badges.Children.Add(owner.LocalBadge(device.Type));
                row.Children.Add(badges);
                row.Children.Add(owner.LocalText(device.Name, "Headline"));
                // Shows at most the first 8 characters of the UID. Shorter UIDs are shown whole.
                Dictionary<string, string> shortUid = new()
                    { ["uid"] = device.Uid.Length <= 8 ? device.Uid : device.Uid[..8] };
                owner.LocalTemplate(row, "UID {uid}", shortUid, device.Uid, "BydSecondary");
                owner.LocalText(row, device.LastSeen == null ? device.CreatedAt :
                    AppCopy.Options.TryGetValue("device_last_used", out string? usedTemplate)
                        ? usedTemplate.Replace("{time}", device.LastSeen)
                        : "上次使用 " + device.LastSeen, "BydSecondary");
                Dictionary<string, string> subscriptionAge = new()
                    { ["age"] = owner.ShortAge(device.SubscriptionAgeSeconds) };
                owner.LocalTemplate(row, "订阅 {age}", subscriptionAge, null, "BydSecondary");
                list.Children.Add(card);
                card.Child = row;
                // A per-device server action takes the place of the local rename and remove row. A
                // Rename action is prefilled with the current name.
                if (device.Action != null)
                {
                    row.Children.Add(owner.LocalText(AppCopy.Localize(device.Action.Value.Summary) ?? device.Action.Value.Summary, "Caption"));
                    row.Children.Add(owner.LocalActionRow(AppCopy.Localize(device.Action.Value.Label) ?? device.Action.Value.Label,
                        (_, _) => owner.ExecuteAccountAction(device.Action.Value.Id, "Rename".Equals(device.Action.Value.Kind, StringComparison.Ordinal)
                            ? new() { ["device_name"] = device.Name } : new())));
                }
                else if (!device.Current && device.CanRemove && string.IsNullOrEmpty(data.ClearAvailable?.ActionId))
                {
                    row.Children.Add(owner.LocalActionRow(new Dictionary<string, RoutedEventHandler>
                    {
                        [AppCopy.Text("device_rename", "重命名")] = (_, _) => owner.RenameDevice(device),
                        [AppCopy.Text("device_remove", "移除")] = (_, _) => owner.RemoveTargets([device], AppCopy.Text("device_remove", "移除") + "“" + device.Name + "”？否则会使用会员设备额度。", null)
                    }));
                }
                else if (device.Current) row.Children.Add(owner.LocalText(AppCopy.Text("device_current_hint", "如需更换当前设备，请在其他设备移除。"), "Caption"));
                else row.Children.Add(owner.LocalText(AppCopy.Text("device_remove_locked_hint", "移除管理保持关闭时，仅支持重命名。"), "Caption"));
            }
            SnapshotQuota(data);
            owner.ApplyClientContent();
        }

        /// <summary>
        /// Removes devices one at a time and stops at the first API failure. Devices removed before
        /// that failure stay removed.
        /// </summary>
        internal async Task RemoveDevicesAsync(IReadOnlyList<AccountDevice> targets)
        {
            if (busy) return;
            busy = true;
            // The scope is captured before the confirm dialog, so every later step checks against
            // the view in which the user confirmed.
            OperationsScope confirmScope = owner.CurrentOperationsScope();
            if (targets.Any(device => device.Current) &&
                await ConfirmJitterAsync(AppCopy.Text("device_current_confirm_title", "移除当前设备？"),
                        AppCopy.Text("device_current_confirm_body", "确认后客户端会立即退出")) is not true)
            { busy = false; return; }
            foreach (AccountDevice device in targets)
            {
                try
                {
                    await owner.account.KickDeviceAsync(device.Uid, confirmScope.Session);
                }
                catch (ApiException error)
                {
                    if (!owner.OperationsCurrent(confirmScope)) { busy = false; return; }
                    SetLocalText(notice, AppCopy.Text("device_remove_failed", "移除失败") + "：" + error.UserMessage);
                    busy = false;
                    return;
                }
            }
            if (!owner.OperationsCurrent(confirmScope)) { busy = false; return; }
            busy = false;
            // Removing the current device revokes its session, then signs out on the dispatcher.
            // The scope is rechecked at that point instead of reloading the list.
            if (targets.Any(device => device.Current))
            {
                await owner.account.RevokeCurrentAsync(confirmScope.Uid, confirmScope.Session);
                owner.DispatcherQueue.TryEnqueue(() =>
                {
                    if (owner.OperationsCurrent(confirmScope)) owner.SignOutToWelcome();
                });
                return;
            }
            if (owner.OperationsCurrent(confirmScope)) await LoadDevicesAsync();
        }
    }
}
