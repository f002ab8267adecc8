/*
 * Refreshes the VPN page's controls from the VPN state, the pending flags and the account's pinned
 * line. A single working flag sets the power button's label, spinner, enabled state, tooltip and
 * automation name.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Windows.UI;
using Windows.ApplicationModel.DataTransfer;
using Gartevan.Data.Repositories;
using Gartevan.Domain;
using Gartevan.Presentation.Shell;

namespace Gartevan;

public sealed partial class MainWindow
{
    private void UpdateVpnPresentation()
    {
        // Skips the update unless the VPN route is showing and its power button exists.
        if (state.Route != ShellRoute.Vpn || vpnPower is null) return;
        // A busy VPN or a pending user action both count as working.
        var working = vpn.Busy || vpnActionPending;
        // For example, connected while working gives "断开中…", and disconnected while idle gives
        // "连接".
        var action = working ? vpn.Connected ? "断开中…" : "连接中…" : vpn.Connected ? "断开" : "连接";
        // The button also stays disabled while a line loads or a node saves.
        vpnPower.IsEnabled = !working && !vpnLinePending && !nodeSaving;
        SetLocalText(vpnPowerLabel, action);
        vpnPowerIcon!.Visibility = working ? Visibility.Collapsed : Visibility.Visible;
        vpnProgress!.IsActive = working;
        vpnProgress.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        // Unconfirmed status takes priority over connected or disconnected, except while working.
        SetLocalText(vpnStateLabel, working ? "正在处理…" : !vpn.StatusConfirmed ? "状态待确认" : vpn.Connected ? "已连接" : "未连接");
        PresentVpnCaption();
        vpnLine!.IsEnabled = !working && !vpnLinePending;
        // A null pinned line means automatic selection.
        SetLocalContent(vpnLine, vpnLinePending ? "正在加载线路…" : account?.Current?.Pinned is null ? "选择线路 · 自动极速" : "选择线路 · 已固定", null, null);
        SetLocalText(vpnNetworkLabel, !vpn.StatusConfirmed ? "VPN 状态：待确认" : vpn.Connected ? "VPN 状态：已连接" : "VPN 状态：未连接");
        SetLocalText(vpnProtocolLabel, vpn.Connected ? "连接协议：VLESS + Reality" : "连接协议：—");
        SetLocalToolTip(vpnPower, working ? action : vpn.Connected ? "断开 VPN" : "连接 VPN");
        // The "{action}" placeholder takes its value from the dictionary entry.
        SetLocalAutomationName(vpnPower, "{action} VPN", new Dictionary<string, string> { ["action"] = action });
    }
}
