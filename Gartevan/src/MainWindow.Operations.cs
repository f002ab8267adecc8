/*
 * Runs the account's device management page. It loads the bound devices, shows a "remove all
 * others" button and one card per device, and removes devices through the account service.
 * LoadDevicesAsync and RemoveDevicesAsync share the page's scope, the busy flag and the notice
 * block. After every await, each method checks owner.OperationsCurrent before touching controls,
 * so results for a replaced page are dropped. A successful removal reloads the list, unless a
 * removed device was the current one; in that case the current session is revoked and the shell
 * moves to the account route.
 */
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
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Windows.ApplicationModel.DataTransfer;

namespace Gartevan;

public sealed partial class MainWindow
{
    private sealed partial class DevicesPageState
    {
        /// <summary>
        /// Set while RemoveDevicesAsync runs, so a second removal request returns at once instead
        /// of starting overlapping kick calls.
        /// </summary>
        public bool busy;
        public MainWindow owner;
        /// <summary>
        /// Identifies the page instance these results belong to, and supplies the session and uid
        /// sent with each request.
        /// </summary>
        public OperationsScope scope;
        public OperationsStack controls;
        public OperationsStack list;
        /// <summary>
        /// Shared status block, re-added to list on every rebuild; it shows load errors, the
        /// empty-list text and removal failures.
        /// </summary>
        public TextBlock notice;
        public AccountDevices data;
        public StackPanel quota;

        /// <summary>
        /// Loads the devices, then fully rebuilds the controls and the cards.
        /// </summary>
        internal async Task LoadDevicesAsync()
        {
            // Only ApiException is handled here; any other exception propagates to the caller
            // without changing the page.
            try { data = await owner.account!.DevicesAsync(scope.Session); }
            catch (ApiException error)
            {
                if (!owner.OperationsCurrent(scope)) return;
                controls.Children.Clear();
                list.Children.Clear();
                controls.Children.Add(LocalText("设备状态暂时不可用", 16, "BydInk"));
                // The retry button runs the whole load again, which clears and rebuilds both
                // stacks.
                controls.Children.Add(owner.LocalBusinessButton("重新读取", () => _ = LoadDevicesAsync()));
                list.Children.Add(notice);
                notice.Text = error.UserMessage;
                return;
            }
            if (!owner.OperationsCurrent(scope)) return;
            controls.Children.Clear();
            list.Children.Clear();
            // Clearing is allowed when any device other than the current one exists, and never
            // includes the current device.
            Button remove = owner.LocalBusinessButton("全部移除", () =>
            {
                // Rechecks the scope at click time, because the page may have gone stale since it
                // was built.
                if (!owner.OperationsCurrent(scope)) return;
                _ = RemoveDevicesAsync(data.Devices.Where(device => !device.IsCurrent).ToArray());
            }, true);
            remove.HorizontalAlignment = HorizontalAlignment.Left;
            // Disabled when the list is empty or holds only the current device, so the click never
            // sends an empty target array.
            remove.IsEnabled = data.Devices.Any(device => !device.IsCurrent);
            controls.Children.Add(remove);
            list.Children.Add(notice);
            // An earlier error or empty-list text does not stay above the new cards.
            SetUserText(notice, "");
            if (data.Devices.Count == 0)
            {
                SetLocalText(notice, "没有绑定设备");
                return;
            }
            foreach (AccountDevice device in data.Devices)
            {
                Border card = new() { Background = Brush("PriralorSurface"), CornerRadius = new(22),
                    BorderThickness = new(2), BorderBrush = Brush("PriralorLine"), Padding = new(16) };
                StackPanel row = new() { Spacing = 6 };
                StackPanel badges = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (device.IsCurrent) badges.Children.Add(LocalText("当前设备", 12, "BydPrimary"));
                badges.Children.Add(Text(device.Platform, 12, "BydPrimary"));
                row.Children.Add(badges);
                row.Children.Add(Text(device.Model, 16, "BydInk"));
                Dictionary<string, string> shortUid = new()
                    { ["uid"] = device.Id.Length <= 8 ? device.Id : device.Id[..8] };
                row.Children.Add(LocalTemplate("UID {uid}", shortUid, 13, "BydSecondary"));
                row.Children.Add(LocalTemplate("上次使用 {time}", "time", device.LastActiveAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), 13, "BydSecondary"));
                list.Children.Add(card);
                card.Child = row;
                if (!device.IsCurrent)
                {
                    // Each foreach iteration has its own device variable, so each card's button
                    // removes only that card's device.
                    row.Children.Add(owner.LocalBusinessButton("移除", () => _ = RemoveDevicesAsync([device])));
                }
                else row.Children.Add(LocalText("如需更换当前设备，请在其他设备移除。", 13, "BydSecondary"));
            }
        }

        /// <summary>
        /// Kicks the targets one at a time and stops at the first failure; devices kicked before
        /// that failure stay removed.
        /// </summary>
        internal async Task RemoveDevicesAsync(IReadOnlyList<AccountDevice> targets)
        {
            if (busy) return;
            busy = true;
            // Every later step checks against the scope of the page on which the user chose to
            // remove.
            OperationsScope confirmScope = scope;
            foreach (AccountDevice device in targets)
            {
                try
                {
                    await owner.account!.KickDeviceAsync(device.Id, confirmScope.Session);
                }
                catch (ApiException error)
                {
                    // On a stale page the failure is not shown, but busy is still reset.
                    if (!owner.OperationsCurrent(confirmScope)) { busy = false; return; }
                    SetLocalTemplate(notice, "移除失败：{message}", new Dictionary<string, string> { ["message"] = error.UserMessage });
                    busy = false;
                    return;
                }
            }
            if (!owner.OperationsCurrent(confirmScope)) { busy = false; return; }
            busy = false;
            // Removing the current device ends this session, so it is revoked and the page is left
            // rather than reloaded.
            if (targets.Any(device => device.IsCurrent))
            {
                await owner.account.RevokeCurrentAsync(confirmScope.Uid, confirmScope.Session);
                // Navigation is queued on the UI dispatcher and checks the scope again when it
                // runs.
                owner.DispatcherQueue.TryEnqueue(() =>
                {
                    if (owner.OperationsCurrent(confirmScope)) owner.Navigate(ShellRoute.Account);
                });
                return;
            }
            if (owner.OperationsCurrent(confirmScope)) await LoadDevicesAsync();
        }
    }
}
