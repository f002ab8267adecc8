/*
 * Sizes and centers the window when it loads, and builds small pieces of the node list: icons,
 * country badges, load labels and typed reads of JSON fields. OnLoaded works in physical pixels,
 * scaling logical sizes by the rasterization scale, and may collapse the sidebar before the title
 * layout updates. The JSON readers return a fallback or null instead of throwing.
 */
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using Windows.Foundation;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var scale = Root.XamlRoot.RasterizationScale;
        // Example: at scale 1.5 the target is 1920 pixels, capped at the work-area width minus 32
        // to keep a margin.
        var width = Math.Min((int)(1280 * scale), area.Width - 32);
        var height = Math.Min((int)(800 * scale), area.Height - 32);
        AppWindow.MoveAndResize(new RectInt32(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Capping at the chosen size stops the minimum from exceeding the window on small
            // screens.
            presenter.PreferredMinimumWidth = Math.Min(width, (int)(1000 * scale));
            presenter.PreferredMinimumHeight = Math.Min(height, (int)(680 * scale));
        }
        // Compares logical width: a 1500-pixel work area at scale 1.5 gives 1468 / 1.5 ≈ 979, so
        // the sidebar collapses.
        if (width / scale < 1100 && !state.SidebarCollapsed)
            OnCollapse(CollapseButton, new RoutedEventArgs());
        UpdateTitleLayout();
    }

    private static Image NodeIcon(string asset, double size) => new()
    {
        Source = new SvgImageSource(new Uri($"ms-appx:///Resources/Icons/{asset}.svg")),
        Width = size,
        Height = size
    };

    /// <summary>
    /// A missing key or a non-string value, such as a number, yields the fallback.
    /// </summary>
    private static string Field(JsonElement value, string key, string fallback = "") =>
        value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? fallback : fallback;
    /// <summary>
    /// Fractional or out-of-range numbers give null.
    /// </summary>
    private static int? Number(JsonElement value, string key) =>
        value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number : null;
    /// <summary>
    /// Only JSON true counts, so the string "true" gives false.
    /// </summary>
    private static bool Flag(JsonElement value, string key) =>
        value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Unknown or empty values show a dash.
    /// </summary>
    private static string LoadName(string load) => load switch
    {
        "light" => "空闲",
        "normal" => "正常",
        "busy" => "繁忙",
        "full" => "满员",
        "maintenance" => "维护中",
        _ => "—"
    };

    private static UIElement CountryBadge(string code)
    {
        // Only these codes have a bundled flag; any other code falls back to a text circle.
        if (new[] { "CN", "HK", "JP", "US", "SG", "MY", "TH", "DE" }.Contains(code)) return new Grid
        {
            Width = 30, Height = 30,
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, 30, 30) },
            Children = { new Image
            {
                // The 44-pixel flag is offset by 7 on each side, so the 30-pixel clip shows its
                // center.
                Source = new SvgImageSource(new Uri($"ms-appx:///Resources/Icons/NodeFlag{code}.svg")),
                Width = 44, Height = 44, Margin = new Thickness(-7),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            } }
        };
        var label = Text(code, 10, "BydSecondary");
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = Brush("BydTint"),
            Child = label
        };
    }

}
