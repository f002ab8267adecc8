/*
 * Builds the toolbar pieces: icon buttons, the ad-block counter text and the ad-block submenu. The
 * counter and the menu both derive their text from the selected tab's ad-block status. A site
 * toggle applies only if the page is unchanged since the menu opened.
 */
namespace Gartevan;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Gartevan.Domain.Entities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

sealed partial class BrowserView
{
    /// <summary>
    /// Builds a 34×34 borderless symbol button. The label is used for its tooltip and for its
    /// accessible name.
    /// </summary>
    static Button ActionIcon(Symbol icon, string label)
    {
        var button = new Button { Content = new SymbolIcon(icon), Width = 34, Height = 34, Padding = new Thickness(7), CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
        ToolTipService.SetToolTip(button, new ToolTip { Content = BrowserLocalText.Text(label, 12), Placement = PlacementMode.Bottom });
        BrowserLocalText.IconLabel(button, label);
        return button;
    }

    readonly TextBlock adBlockCounter = new();

    void UpdateAdBlockCounter(BrowserTab? tab)
    {
        // Shown only when the toolbar is at least 900 px wide and the tab has a current page.
        adBlockCounter.Visibility = Toolbar.ActualWidth >= 900 && tab?.CurrentPage is not null ? Visibility.Visible : Visibility.Collapsed;
        var status = tab?.AdBlockStatus;
        // Text is chosen in this order: unavailable (which includes having no tab), site allowed,
        // blocked count, then disabled.
        var text = status is not { Available: true } ? "广告屏蔽暂时不可用"
            : status.Value.Enabled ? status.Value.SiteAllowed ? "已允许此站点广告" : "本页拦截 {count} 项" : "广告屏蔽已关闭";
        BrowserLocalText.SetText(adBlockCounter, text, new Dictionary<string, string?> { ["count"] = (status?.Blocked ?? 0).ToString(CultureInfo.InvariantCulture) });
    }

    void AddAdBlockMenu(MenuFlyout menu)
    {
        var container = new MenuFlyoutSubItem();
        WindowsClientText.Bind(container, "广告屏蔽", (object target, string text) => ((MenuFlyoutSubItem)target).Text = text, "text");
        var status = new MenuFlyoutItem { IsEnabled = false };
        var site = new ToggleMenuFlyoutItem();
        WindowsClientText.Bind(site, "允许此站点广告", (object target, string text) => ((ToggleMenuFlyoutItem)target).Text = text, "text");
        container.Items.Add(status);
        container.Items.Add(site);
        menu.Items.Add(container);
        // Holds the tab, host, status epoch and the new allowed value (the inverse of the current
        // one), all taken when the menu opened.
        Tuple<BrowserTab?, string?, long, bool> captured = new(null, null, 0, false);
        menu.Opening += (_, _) =>
        {
            var tab = (tabs.SelectedItem as TabViewItem)?.Content as BrowserTab;
            var host = tab?.AdBlockPageHost;
            var current = tab?.AdBlockStatus;
            captured = new(tab, host, current?.Epoch ?? 0, !(current?.SiteAllowed ?? false));
            site.IsChecked = current?.SiteAllowed ?? false;
            site.IsEnabled = current is { Available: true, Enabled: true } && host is not null;
            var text = current is not { Available: true } ? "广告屏蔽暂时不可用"
                : current.Value.Enabled ? current.Value.SiteAllowed ? "已允许此站点广告" : "本页拦截 {count} 项" : "广告屏蔽已关闭";
            WindowsClientText.Bind(status, text, (object target, string value) => ((MenuFlyoutItem)target).Text = value, "text", new Dictionary<string, string?> { ["count"] = (current?.Blocked ?? 0).ToString(CultureInfo.InvariantCulture) }, null);
        };
        site.Click += async (_, _) =>
        {
            var (tab, host, epoch, allowed) = captured;
            menu.Hide();
            // Refuses the toggle if the selected tab, its host or its status epoch changed since
            // opening, so the setting cannot land on a different page.
            if (tab is null || host is null || !ReferenceEquals(tab, (tabs.SelectedItem as TabViewItem)?.Content) || tab.AdBlockPageHost != host || tab.AdBlockStatus.Epoch != epoch)
            {
                await AdBlockNoticeAsync("页面已改变，请重新打开菜单。");
                return;
            }
            try { await this.AdBlock.SetSiteAllowedAsync(host, allowed); }
            catch (Exception) { await AdBlockNoticeAsync("保存失败，请重试。"); }
        };
    }
    /// <summary>
    /// Goes through ShowBrowserDialogAsync, so the notice counts as an owned modal and ends
    /// picture-in-picture.
    /// </summary>
    Task<ContentDialogResult> AdBlockNoticeAsync(string message)
    {
        var dialog = BrowserLocalText.Dialog(new ContentDialog { XamlRoot = this.XamlRoot, Title = "广告屏蔽", Content = message, CloseButtonText = "知道了" });
        return ShowBrowserDialogAsync(dialog);
    }
}
