/*
 * Builds the window's custom-styled dialogs and applies its language and light or dark theme. Each
 * dialog starts as a ContentDialog with Chinese source text. FinishDesignDialog then replaces the
 * built-in buttons with DesignAction buttons inside the body, moves their text bindings across,
 * and records the chosen button in dialog.Tag so that IsDesignPrimary can read it after the dialog
 * closes. The flags checkoutDialogOpen and trialDialogOpen and the operationsDialog field keep
 * these dialogs from opening over one another. ApplyDesktopAppearance resolves language and
 * palette and rewrites the shared Priralor brushes in place; SystemAppearanceChanged reruns it
 * through the dispatcher queue.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Windows.UI.ViewManagement;

namespace Gartevan;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the order summary header and passes it to ShowMemberPayment; generation ties the
    /// request to the account session it was made for.
    /// </summary>
    private async Task ShowCheckout(PayableOrder initial, int generation)
    {
        // Drops the request when signed out, when the session has changed since the caller
        // captured generation, or when any of the three dialogs is already open, so stale or
        // duplicate requests show nothing.
        if (account is null ||
            account.SessionGeneration != generation ||
            checkoutDialogOpen ||
            promotionDialogOpen ||
            trialDialogOpen) return;
        // Set before the first await so that a second call during payment sees the flag; the
        // finally block clears it even if payment throws.
        checkoutDialogOpen = true;
        try
        {
            // Width follows the window, clamped to 260–440: an ActualWidth of 1000 gives 904,
            // clamped to 440; a width of 300 gives 204, raised to 260.
            var body = new StackPanel { Spacing = 12, MinWidth = Math.Max(260, Math.Min(440, Root.ActualWidth - 96)) };
            body.Children.Add(LocalText("订单付款", 22));
            body.Children.Add(Text(initial.Snapshot.PlanName, 16));
            body.Children.Add(LocalPlanDuration(initial.Snapshot.DurationDays, initial.Snapshot.BonusDays, 14, "PriralorSecondary"));
            // Decimal division keeps cents exact, so 1999 formats as 19.99.
            body.Children.Add(Text($"{initial.Snapshot.AmountCents / 100m:0.00} {initial.Snapshot.Currency}", 26));
            body.Children.Add(LocalTemplate("订单号 {number}", "number", initial.Snapshot.Number, 12, "PriralorSecondary"));
            // The payment part (countdown, polling, web payment and USDT, cancel with its key,
            // refresh) is the member payment dialog (ShowMemberPayment), on this same session.
            await ShowMemberPayment(initial, generation, body);
        }
        finally
        {
            checkoutDialogOpen = false;
        }
    }

    /// <summary>
    /// Client dialogs take the same path as account dialogs (ShowAccountDialogAsync), so the theme, the
    /// modal count and the hotkey guard cover every dialog.
    /// </summary>
    private Task<ContentDialogResult> ShowClientDialogAsync(
        ContentDialog dialog,
        bool accountPlacement = false)
        => ShowAccountDialogAsync(dialog, accountPlacement);

    /// <summary>The dialog follows the window's light or dark theme.</summary>
    private void ApplyDesignDialogTheme(ContentDialog dialog) => dialog.RequestedTheme = Root.RequestedTheme;

    /// <summary>
    /// Wires download history, the clear-history confirmation, resource downloading, ad blocking
    /// and the public download queue into a new browser view.
    /// </summary>
    private BrowserView CreateBrowserView()
    {
        var downloadQueue = PublicDownloadQueue();
        var view = new BrowserView(
            backgroundDownloadHistory,
            null,
            ConfirmClearDownloadsAsync,
            DownloadBrowserResourceAsync,
            null,
            BrowserAdBlock,
            downloadQueue);
        // Restoring runs unawaited, so the view is returned before earlier downloads are back.
        _ = RestoreBackgroundDownloadsAsync(view);
        view.AssistRequested = ShowBrowserAssistAsync;
        view.SetSearchTemplate(browserSearchTemplate);
        // Resuming rebuilds the Uri from the stored SourceUrl and passes the record's kind, file
        // path and Id to the normal confirmation path.
        view.ResumeResourceDownload = async (tab, record) =>
            await ConfirmResourceDownloadAsync(
                tab, new Uri(record.SourceUrl), record.ResourceKind,
                record.FilePath, record.Id);
        // Picture-in-picture is attached first, and the fullscreen wrapper is applied to that
        // result.
        return AttachBrowserFullscreen(AttachBrowserPictureInPicture(view));
    }

    /// <summary>
    /// A primary button is filled and 48 high, and the gold variant uses ink with gold text. A
    /// secondary button is transparent and 36 high.
    /// </summary>
    private static Button DesignAction(string label, bool primary, bool gold = false)
    {
        var background = primary
            ? Brush(gold ? "PriralorInk" : "PriralorPrimary")
            : new SolidColorBrush(Colors.Transparent);
        var foreground = primary
            ? gold ? Brush("PriralorGold")
                   : new SolidColorBrush(Colors.White)
            : Brush("PriralorSecondary");
        var button = new Button
        {
            Content = label,
            Height = primary ? 48 : 36,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = background,
            Foreground = foreground,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 0, 12, 0)
        };
        // Overrides the hover and pressed theme resources so that primary buttons keep their
        // colors, secondary buttons gain the tint, and no border appears.
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            button.Resources["ButtonBackground" + state] = primary
                ? background : Brush("PriralorTint");
            button.Resources["ButtonForeground" + state] = foreground;
            button.Resources["ButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent);
        }
        return button;
    }

    /// <summary>
    /// Moves the dialog's actions into the body as design buttons and restyles the dialog shell. It
    /// returns both buttons so that callers using manualActions can wire them.
    /// </summary>
    private (Button Primary, Button Close) FinishDesignDialog(
        ContentDialog dialog,
        StackPanel body,
        bool gold = false,
        bool manualActions = false)
    {
        var primary = DesignAction(dialog.PrimaryButtonText, true, gold);
        primary.Name = "DesignPrimaryButton";
        var close = DesignAction(dialog.CloseButtonText, false);
        close.Name = "DesignCloseButton";
        foreach (var pair in new[] { ("primary", primary), ("close", close) })
        {
            // Copies any localisation binding from the dialog's primary or close text onto the new
            // button's Content, then removes it from the dialog.
            var binding = WindowsClientText.CopyBinding(dialog, pair.Item1);
            if (binding is not null)
                WindowsClientText.Bind(pair.Item2, binding.Key,
                    (target, value) => ((Button)target).Content = value,
                    "content",
                    binding.Arguments,
                    binding.LocalizedArguments);
            WindowsClientText.Unbind(dialog, pair.Item1);
        }
        // With manualActions the buttons neither set Tag nor hide the dialog; the caller handles
        // Click.
        if (!manualActions)
        {
            primary.Click += (_, _) =>
            {
                // Hide makes ShowAsync return None, so the real choice is kept in Tag for
                // IsDesignPrimary.
                dialog.Tag = ContentDialogResult.Primary;
                dialog.Hide();
            };
            close.Click += (_, _) =>
            {
                dialog.Tag = ContentDialogResult.None;
                dialog.Hide();
            };
        }
        // A dialog with empty primary text gets only the close button.
        if (!string.IsNullOrEmpty(dialog.PrimaryButtonText))
            body.Children.Add(primary);
        body.Children.Add(close);
        // With empty button texts and a collapsed title template, the built-in buttons and title
        // vanish and only the body shows.
        dialog.PrimaryButtonText = "";
        dialog.CloseButtonText = "";
        dialog.DefaultButton = ContentDialogButton.None;
        dialog.TitleTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Visibility='Collapsed'/></DataTemplate>");
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        dialog.Resources["ContentDialogBackground"] = Brush("PriralorSurface");
        dialog.Resources["ContentDialogTopOverlay"] = Brush("PriralorSurface");
        dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(24);
        // Focuses the primary button if it was added to the body, otherwise the close button.
        dialog.Opened += (_, _) =>
            (primary.Parent is null ? close : primary).Focus(FocusState.Programmatic);
        return (primary, close);
    }

    /// <summary>
    /// True for a real Primary result or for a primary click recorded in Tag.
    /// </summary>
    private static bool IsDesignPrimary(
        ContentDialog dialog,
        ContentDialogResult result)
        => result == ContentDialogResult.Primary
           || dialog.Tag is ContentDialogResult.Primary;

    /// <summary>
    /// Returns false without asking while another operations dialog or the trial consent is open,
    /// so the caller treats it as declined.
    /// </summary>
    private async Task<bool> ConfirmClearDownloadsAsync()
    {
        if (operationsDialog is not null || trialDialogOpen) return false;
        var body = new StackPanel { MaxWidth = 380, Spacing = 14, Padding = new Thickness(28) };
        body.Children.Add(LocalBrowserToolText("清除下载历史？", 22));
        body.Children.Add(LocalBrowserToolText("仅清除下载记录。进行中的任务继续，已经下载的文件会保留。", 14, "PriralorSecondary"));
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "清除下载历史？",
            Content = body,
            PrimaryButtonText = "清除记录",
            CloseButtonText = "取消"
        };
        // Runs before FinishDesignDialog, which reads the dialog's button texts and bindings and
        // then clears them.
        BrowserLocalText.Dialog(dialog);
        FinishDesignDialog(dialog, body);
        operationsDialog = dialog;
        try
        {
            var result = await ShowAccountDialogAsync(dialog);
            return IsDesignPrimary(dialog, result);
        }
        finally
        {
            // Clears the field only if it still points to this dialog.
            if (ReferenceEquals(operationsDialog, dialog))
                operationsDialog = null;
        }
    }

    /// <summary>
    /// whenOpened lets the caller act on the dialog once it is shown. While it is open,
    /// trialDialogOpen blocks checkout and the clear-history confirmation.
    /// </summary>
    private async Task<bool> ShowTrialConsentAsync(Action<ContentDialog>? whenOpened = null)
    {
        var body = new StackPanel
        {
            Width = 360,
            Spacing = 14,
            Padding = new Thickness(28, 28, 28, 24)
        };
        var title = Text("开始免费试用？", 19, "PriralorInk");
        title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        title.TextAlignment = TextAlignment.Center;
        var warning = Text("每台设备仅可免费试用一次。开始后按自然时间计时，断开连接也不会暂停。免费试用仅可使用试用线路。",
            14, "PriralorSecondary");
        warning.TextAlignment = TextAlignment.Center;
        warning.LineHeight = 20;
        body.Children.Add(title);
        body.Children.Add(warning);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "开始免费试用？",
            Content = body,
            PrimaryButtonText = "开始试用并连接",
            CloseButtonText = "取消"
        };
        FinishDesignDialog(dialog, body);
        // Must follow FinishDesignDialog, which sets the radius to 24.
        dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(28);
        if (whenOpened is not null) dialog.Opened += (_, _) => whenOpened(dialog);
        trialDialogOpen = true;
        try
        {
            var result = await ShowClientDialogAsync(dialog);
            return IsDesignPrimary(dialog, result);
        }
        finally { trialDialogOpen = false; }
    }

    /// <summary>
    /// Returns the current-language text for a source-text key.
    /// </summary>
    private static string L(string key) => WindowsClientText.Get(key);

    /// <summary>
    /// The source text is both the initial text and the binding key.
    /// </summary>
    private static TextBlock LocalText(
        string key, double size = 14, string color = "PriralorInk")
    {
        var text = Text(key, size, color);
        SetLocalText(text, key);
        return text;
    }

    private static void SetLocalText(TextBlock text, string key)
        => WindowsClientText.Bind(text, key,
            (target, value) => ((TextBlock)target).Text = value);

    /// <summary>
    /// On a language change, it clears and restores SelectedIndex so that the combo box redraws the
    /// selected item in the new language; with no selection it does nothing.
    /// </summary>
    private static void BindChoiceText(ComboBox combo)
        => WindowsClientText.Bind(combo, "跟随系统", (target, _) =>
        {
            var selector = (ComboBox)target;
            var selected = selector.SelectedIndex;
            if (selected < 0) return;
            selector.SelectedIndex = -1;
            selector.SelectedIndex = selected;
        });

    /// <summary>
    /// The wrap template caps text at 148 wide and lets the button stretch and grow to at least 40
    /// high.
    /// </summary>
    private Button LocalButton(string key, Action action, bool wrap = false)
    {
        var button = OperationsButton(key, action);
        if (wrap)
        {
            button.ContentTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"
                + "<TextBlock Text='{Binding}' TextWrapping='Wrap' MaxWidth='148'/></DataTemplate>");
            button.MinHeight = 40;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        WindowsClientText.Bind(button, key, (target, value) => ((Button)target).Content = value);
        return button;
    }

    /// <summary>
    /// The shellTextBound guard stops repeat calls from registering bindings twice.
    /// </summary>
    private void BindShellText()
    {
        if (shellTextBound) return;
        shellTextBound = true;
        // Each label's current Text becomes its key, so this must run while the labels still hold
        // source text.
        foreach (var text in new[] {
            PreviewLabel, BrowserLabel, FavoritesLabel, VpnLabel, AccountLabel,
            MembershipNavLabel, RedeemNavLabel, OrdersNavLabel, PlatinumPromoTitle,
            PlatinumPromoDescription,
            SignedOutLabel, SharedAccountLabel, SearchPlaceholder, MembershipCta
        }) SetLocalText(text, text.Text);
        WindowsClientText.Bind(UpgradeButton, "查看铂金权益",
            (target, value) => ((Button)target).Content = value);
    }

    private void ApplyDesktopAppearance()
    {
        // Falls back to "en" when the system language list is empty.
        var firstSystemLanguage = Windows.Globalization.ApplicationLanguages.Languages
            .FirstOrDefault() ?? "en";
        WindowsClientText.Use(DesktopAppearance.ResolveLanguage(
            desktopPreferences.Language, firstSystemLanguage));
        notificationArea?.Refresh();
        if (accountClient is not null) accountClient.LanguageTag = WindowsClientText.Language;
        SetLocalText(PageTitle, state.Title);
        RefreshCollapseText();
        var windowsColor = appearanceSystem.GetColorValue(UIColorType.Background);
        // Weighted brightness scaled by 1000: white gives 255000, which is light, and black gives
        // 0, which is dark, against a threshold of 128000.
        var systemDark = (windowsColor.R * 299 + windowsColor.G * 587 + windowsColor.B * 114) < 128_000;
        // "dark" forces dark, "system" follows Windows, and any other value gives light.
        var resolved = desktopPreferences.Theme == "dark"
            || (desktopPreferences.Theme == "system" && systemDark);
        Root.RequestedTheme = resolved ? ElementTheme.Dark : ElementTheme.Light;
        // Both arrays pair by index with tokens, eight entries each.
        var colors = resolved
            ? new[] { "#101722", "#182230", "#EDF3FB", "#B4C1D3", "#93A4BC", "#6196FF", "#20344E", "#344358" }
            : new[] { "#F2F6FC", "#FFFFFF", "#0E1B2E", "#5B6C86", "#64748B", "#2A6FF0", "#F0F7FF", "#E4ECF7" };
        var tokens = new[] { "PriralorBackground", "PriralorSurface", "PriralorInk", "PriralorSecondary",
            "PriralorMuted", "PriralorPrimary", "PriralorTint", "PriralorLine" };
        for (var index = 0; index < tokens.Length; index += 1)
        {
            var color = colors[index];
            // Parses "#RRGGBB" by slices: "#2A6FF0" gives 42, 111, 240. The shared brush is
            // changed in place, so every element using it updates.
            Brush(tokens[index]).Color = Windows.UI.Color.FromArgb(255,
                Convert.ToByte(color[1..3], 16), Convert.ToByte(color[3..5], 16),
                Convert.ToByte(color[5..7], 16));
        }
        // Runs after the brushes are updated so the caption buttons take the new colors.
        AppWindow.TitleBar.ButtonForegroundColor = Brush("PriralorSecondary").Color;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = Brush("PriralorMuted").Color;
        AppWindow.TitleBar.ButtonHoverBackgroundColor = Brush("PriralorTint").Color;
        AppWindow.TitleBar.ButtonPressedBackgroundColor = Brush("PriralorLine").Color;
    }

    private void RefreshCollapseText()
    {
        var label = state.SidebarCollapsed ? "展开侧栏" : "收起侧栏";
        AutomationProperties.SetName(CollapseButton, L(label));
        ToolTipService.SetToolTip(CollapseButton, L(label));
        foreach (var button in nav.Concat(new[] { RedeemNav, OrdersNav }))
        {
            var tag = button.Tag as string;
            // Known tags map to source keys and other tags are used as keys unchanged. A button
            // with no tag is RedeemNav or otherwise the orders button.
            var kind = tag is not null ? tag switch {
                "Browser" => "PRIRALOR", "Favorites" => "收藏", "Vpn" => "VPN",
                "Account" => "我的", "Membership" => "会员权益", _ => tag } :
                ReferenceEquals(button, RedeemNav) ? "兑换卡密" : "订单记录";
            AutomationProperties.SetName(button, L(kind));
            // Tooltips appear only when collapsed; expanding clears them.
            ToolTipService.SetToolTip(button, state.SidebarCollapsed ? L(kind) : null);
        }
    }

    /// <summary>
    /// UISettings can raise this off the UI thread, so the work is queued on the window's
    /// dispatcher; the TryEnqueue result is ignored.
    /// </summary>
    private void SystemAppearanceChanged(UISettings sender, object args)
        => _ = DispatcherQueue.TryEnqueue(() => ApplyDesktopAppearance());
}
