/*
 * Tracks which shell page is shown and whether the sidebar is collapsed, starting on the Vpn route
 * with the sidebar expanded.
 */
namespace Gartevan.Presentation.Shell;

public enum ShellRoute { Browser, Favorites, Vpn, Account, Membership, Nodes, Devices, Messages, Support, Speedtest, Settings, Terms }

public sealed class ShellState
{
    public ShellRoute Route { get; private set; } = ShellRoute.Vpn;
    public bool SidebarCollapsed { get; private set; }
    /// <summary>
    /// The throwing arm is reached only by a value outside the declared routes.
    /// </summary>
    public string Title => Route switch { ShellRoute.Browser => "BYD", ShellRoute.Favorites => "收藏", ShellRoute.Vpn => "主页", ShellRoute.Account => "个人中心", ShellRoute.Membership => "会员中心", ShellRoute.Nodes => "选择节点", ShellRoute.Devices => "个人中心 / 设备管理", ShellRoute.Messages => "消息", ShellRoute.Support => "客服中心", ShellRoute.Speedtest => "网络测速", ShellRoute.Settings => "设置", ShellRoute.Terms => "用户协议", _ => throw new InvalidOperationException("未知页面") };
    public void Navigate(ShellRoute route)
    {
        // Casted integers such as (ShellRoute)99 are rejected here, so Title never reaches its
        // throwing arm.
        if (!Enum.IsDefined(route)) throw new ArgumentOutOfRangeException(nameof(route));
        Route = route;
    }
    public void ToggleSidebar() => SidebarCollapsed = !SidebarCollapsed;
}
