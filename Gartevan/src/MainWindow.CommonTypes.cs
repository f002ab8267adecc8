/*
 * Supplies small nested types and static helpers used by the window's UI code. The row helper
 * builds controls from theme brush keys, the key helper reads live keyboard state, and the polar
 * helper places points around a fixed centre. The records group values, such as a uid, session and
 * view triple or a full set of window layout settings, so each set can be passed or compared as
 * one value.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Graphics;
using WinRT.Interop;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    private sealed class AccountSwitchUnavailableException : InvalidOperationException
    {
        public AccountSwitchUnavailableException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Any value other than the two known ones, including null, falls through to the default label.
    /// </summary>
    internal static string FeedbackStatus(string value)
    {
        return value switch
        {
            "resolved" => "已解决",
            "pending" => "处理中",
            _ => "等待回复",
        };
    }

    /// <summary>
    /// Masks only the Down flag, so a key that is merely in its toggled Locked state does not count
    /// as pressed.
    /// </summary>
    internal static bool KeyOn(VirtualKey key)
        => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & global::Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    /// <summary>
    /// Builds one settings-style row. The labels stretch in the first column, and the control takes
    /// its natural width in the second. The top border separates consecutive rows.
    /// </summary>
    internal static Grid LabeledControl(string title, string subtitle, FrameworkElement value)
    {
        Grid row = new Grid
        {
            ColumnSpacing = 16,
            Padding = new Thickness(0, 12, 0, 12),
            BorderBrush = Brush("BydLine"),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel labels = new StackPanel { Spacing = 2 };
        labels.Children.Add(LocalText(title, 14, "BydInk"));
        // An empty subtitle leaves only the title line.
        if (subtitle.Length > 0) labels.Children.Add(LocalText(subtitle, 13, "BydSecondary"));
        row.Children.Add(labels);
        Grid.SetColumn(value, 1);
        value?.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(value);
        return row;
    }

    private readonly record struct OperationsScope(string Uid, int Session, int View);

    /// <summary>
    /// Wraps a StackPanel so callers can use it like one. The content alignment makes the panel
    /// stretch to the full available width.
    /// </summary>
    private sealed class OperationsStack : ContentControl
    {
        private readonly StackPanel panel = new StackPanel();

        public OperationsStack()
        {
            Content = panel;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Top;
        }

        public UIElementCollection Children => panel.Children;
        public double Spacing { get => panel.Spacing; set => panel.Spacing = value; }
        public Orientation Orientation { get => panel.Orientation; set => panel.Orientation = value; }
    }

    private sealed record WindowFullscreenLayout(
        AppWindowPresenter Presenter,
        GridLength SidebarWidth,
        Visibility SidebarVisibility,
        Visibility TitleVisibility,
        Thickness PageMargin,
        int PageRow,
        int PageSpan);

    private sealed partial record PictureWindowLayout(
        AppWindowPresenter Presenter,
        RectInt32 Bounds,
        GridLength SidebarWidth,
        Visibility SidebarVisibility,
        Visibility TitleVisibility,
        Thickness PageMargin,
        int PageRow,
        int PageSpan);

    /// <summary>
    /// The angle is in degrees around the fixed centre (200, 200). Because y grows downward, an
    /// angle of 90 with radius 100 gives (200, 300).
    /// </summary>
    internal static Windows.Foundation.Point PolarPoint(double angle, double radius)
    {
        double radians = angle * Math.PI / 180;
        return new Windows.Foundation.Point(
            200 + Math.Cos(radians) * radius,
            200 + Math.Sin(radians) * radius);
    }
}
