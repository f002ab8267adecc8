/*
 * Builds and runs the browser's assist dialogs and switches the main window into and out of video
 * fullscreen and picture-in-picture, plus helpers that name downloaded resources. Each window mode
 * first saves the current layout into a field (browserFullscreenLayout or pictureWindowLayout),
 * then collapses the sidebar and title and changes the presenter. Restoring reads that snapshot
 * back, and a non-null snapshot is what marks the mode as active. Escape accelerators and
 * AppWindow.Changed handlers ask the browser to leave a mode when the window is hidden or leaves
 * the matching presenter. The assist dialog is stored in operationsDialog while open, and both
 * window modes refuse to start while it is set.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gartevan.Data.Repositories;
using Gartevan;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Media = Windows.Media.MediaProperties;

namespace Gartevan;

public sealed partial class MainWindow
{
    /// <summary>
    /// The "search" task goes to its own dialog. Every other task needs a signed-in account and
    /// builds one dialog whose state and handlers are held by a BrowserAssistDialog.
    /// </summary>
    private async Task ShowBrowserAssistAsync(BrowserTab tab, string task)
    {
        if (task == "search")
        {
            await ShowBrowserSearchAsync(tab);
            return;
        }
        // Returns without any notice when another dialog is open or account work is running.
        if (operationsDialog is not null || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen || accountBusy)
            return;
        if (account?.Current is not { } owner)
        {
            SetLocalAccountNotice("请先登录或使用本机账号，再打开智能工具。");
            Navigate(ShellRoute.Account);
            return;
        }
        // The session generation and owner are captured at open time and handed to the assist
        // object with the rest of the dialog state.
        var generation = account.SessionGeneration;
        // The token is cancelled in the finally block before the using disposes it, so work
        // started through the assist object sees cancellation once the dialog closes.
        using var lifetime = new CancellationTokenSource();
        // Any task not listed, including "support", gets the support title and wording.
        var title = task switch
        {
            "translate" => "网页翻译",
            "vision" => "图片识别",
            "transcribe" => "语音输入",
            _ => "智能客服"
        };
        var panel = new StackPanel { Width = 420, Spacing = 14, Padding = new Thickness(28) };
        panel.Children.Add(LocalBrowserToolText(title, 22, "PriralorInk"));
        panel.Children.Add(LocalBrowserToolText(task switch
        {
            "translate" => "仅发送下面预览的文字，最多 6000 字；不会读取表单值、Cookie 或其他标签。可先编辑或删除敏感内容。",
            "vision" => "仅发送你选择的图片，请先确认没有敏感信息。支持 PNG、JPEG、WebP，最多 6 MB。",
            "transcribe" => "点击开始才访问麦克风，录音最长 29 秒。点击识别后才发送到 PRIRALOR 服务；取消或窗口切到后台会停止录音。",
            _ => "仅发送你填写的问题文字，最多 6000 字。请勿输入密码或支付密钥。"
        }, 14, "PriralorSecondary"));
        var input = new TextBox
        {
            Name = "AssistInput",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 130,
            PlaceholderText = task == "support" ? "填写你的问题" : "待翻译文字"
        };
        // Only translate and support add this box to the panel, so its placeholder shows just the
        // support text or the translate text.
        BrowserLocalText.Placeholder(input, task == "support" ? "填写你的问题" : "待翻译文字");
        var language = new ComboBox { Name = "AssistTarget", SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Stretch };
        var languageLabels = new[] { "简体中文", "英语", "日语", "韩语", "法语", "德语", "西班牙语", "俄语", "越南语", "泰语", "高棉语" };
        // Labels are matched to BrowserAssistPolicy.Targets by index, so both must keep the same
        // order, and more than 11 targets would throw IndexOutOfRangeException.
        for (var index = 0; index < BrowserAssistPolicy.Targets.Length; index++)
        {
            var item = new ComboBoxItem { Tag = BrowserAssistPolicy.Targets[index] };
            BrowserLocalText.Content(item, languageLabels[index]);
            language.Items.Add(item);
        }
        // SelectedValuePath is "Tag", so this selects the item whose tag is "zh". If Targets has
        // no such tag, nothing is selected.
        language.SelectedValue = "zh";
        var info = LocalBrowserToolText(string.Empty, 14, "PriralorSecondary");
        info.Name = "AssistNotice";
        var result = LocalBrowserToolText(string.Empty, 14, "PriralorInk");
        result.Name = "AssistResult";
        result.IsTextSelectionEnabled = true;
        // Consent starts unchecked, so the user has to tick it each time the dialog opens.
        var consent = new CheckBox { Name = "AssistConsent", IsChecked = false };
        BrowserLocalText.Content(consent, "我同意将本次所选内容发送到 PRIRALOR 服务进行处理");
        var progress = new ProgressRing { IsActive = false, Width = 24, Height = 24, Visibility = Visibility.Collapsed };
        // The dialog's state and handlers live in BrowserAssistDialog; this method only builds it.
        var assist = new BrowserAssistDialog
        {
            lifetime = lifetime, window = this, owner = owner, generation = generation, task = task, tab = tab,
            info = info, result = result, input = input, language = language, consent = consent, progress = progress,
        };
        // Stays null for translate and support. The focus handler below relies on that split.
        Button? choose = null;
        // Text tasks use the input box, and only translate also gets the language picker. Vision
        // and transcribe get a single button that picks an image or starts recording instead.
        if (task is "translate" or "support")
        {
            panel.Children.Add(input);
            if (task == "translate") panel.Children.Add(language);
        }
        else
        {
            choose = DesignAction(task == "vision" ? "选择图片" : "开始录音", false, false);
            choose.Name = "AssistChoose";
            BrowserLocalText.Content(choose, task == "vision" ? "选择图片" : "开始录音");
            panel.Children.Add(choose);
            choose.Click += assist.Choose_Click;
            assist.choose = choose;
        }
        panel.Children.Add(consent);
        panel.Children.Add(info);
        panel.Children.Add(progress);
        panel.Children.Add(new ScrollViewer { Content = result, MaxHeight = 180, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot, Title = title, Content = panel,
            PrimaryButtonText = task == "vision" || task == "transcribe" ? "识别所选内容" : task == "translate" ? "翻译" : "发送问题",
            CloseButtonText = "取消"
        };
        BrowserLocalText.Dialog(dialog);
        var buttons = FinishDesignDialog(dialog, panel, false, true);
        BrowserLocalText.Content(buttons.Primary, task == "vision" || task == "transcribe" ? "识别所选内容" : task == "translate" ? "翻译" : "发送问题");
        BrowserLocalText.Content(buttons.Close, "取消");
        // Set before the dialog is shown, so the guard at the top of this method and the
        // fullscreen and picture-in-picture checks all see a dialog as open.
        operationsDialog = dialog;
        assist.dialog = dialog;
        assist.buttons = buttons;
        buttons.Close.Click += assist.OnCancel;
        dialog.Closing += assist.OnClosing;
        buttons.Primary.Click += assist.OnRun;
        dialog.Opened += assist.OnOpened;
        // Focuses the text box for text tasks. Otherwise it focuses the choose button, which the
        // else branch above has always created.
        dialog.Opened += (_, _) => (task == "translate" || task == "support" ? (Control)input : choose!).Focus(FocusState.Programmatic);
        try
        {
            // Awaits until the dialog closes, by any button or by dismissal.
            await ShowAccountDialogAsync(dialog);
        }
        finally
        {
            // Cleanup runs even if showing the dialog throws: pending work is cancelled, recording
            // stops, and the collected media bytes are zeroed in place. Text is cleared from the
            // controls.
            lifetime.Cancel();
            CancelBrowserRecording();
            if (assist.media is not null) CryptographicOperations.ZeroMemory(assist.media);
            input.Text = result.Text = string.Empty;
            // Cleared only if the field still holds this dialog, so a dialog opened after this one
            // is not released by mistake.
            if (ReferenceEquals(operationsDialog, dialog)) operationsDialog = null;
        }
    }

    /// <summary>
    /// An assist image is decoded and encoded again as JPEG before it is kept, so only its pixels
    /// (no metadata) are sent; null when the result is still over 400 KB.
    /// </summary>
    private static async Task<byte[]?> AssistJpegAsync(byte[] bytes)
    {
        // The input bytes are written into a memory stream and rewound, because the decoder reads
        // from the stream's current position.
        using var buffer = new InMemoryRandomAccessStream();
        await buffer.WriteAsync(bytes.AsBuffer());
        buffer.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(buffer);
        buffer.Seek(0);
        // Scales so the shorter side becomes 1024 pixels and the aspect ratio is kept, rounding
        // up. For example, 3000×2000 gives 1536×1024. Smaller images are scaled up the same way,
        // so 500×400 gives 1280×1024.
        var shortSide = Math.Min(decoder.PixelWidth, decoder.PixelHeight);
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Ceiling(1024d * decoder.PixelWidth / shortSide),
            ScaledHeight = (uint)Math.Ceiling(1024d * decoder.PixelHeight / shortSide)
        };
        // Pixels come out as BGRA8 with EXIF orientation applied and colours converted to sRGB, so
        // the JPEG needs no orientation or profile data.
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight, transform, ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        var encoded = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, encoded);
        encoder.BitmapTransform.ScaledWidth = transform.ScaledWidth;
        encoder.BitmapTransform.ScaledHeight = transform.ScaledHeight;
        // Alpha is ignored here because JPEG stores no transparency, and the
        // pixels are already scaled, so the encoder transform sizes simply match
        // the pixels.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            transform.ScaledWidth, transform.ScaledHeight, decoder.DpiX, decoder.DpiY,
            pixels.DetachPixelData());
        await encoder.FlushAsync();
        // 409_600 bytes is 400 × 1024.
        if (encoded.Size is > 409_600)
        {
            return null;
        }
        // The encoded stream is copied into an array of exactly its size through a DataReader
        // reading from position 0.
        var jpeg = new byte[encoded.Size];
        encoded.Seek(0);
        using (var reader = new DataReader(encoded.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)encoded.Size);
            reader.ReadBytes(jpeg);
        }
        return jpeg;
    }

    /// <summary>
    /// Links the view's fullscreen event to the window layout switch. It returns the same view so
    /// calls can be chained.
    /// </summary>
    private BrowserView AttachBrowserFullscreen(BrowserView view)
    {
        view.FullscreenChanged += enabled => ChangeBrowserFullscreen(view, enabled);
        return view;
    }

    private void InitializeBrowserFullscreen()
    {
        // The accelerator only marks Escape handled while video fullscreen is active. Otherwise
        // the key passes on to other handlers.
        var key = new KeyboardAccelerator { Key = VirtualKey.Escape };
        key.Invoked += (_, args) =>
        {
            if (browser?.VideoFullscreen == true)
            {
                browser.ExitVideoFullscreen();
                args.Handled = true;
            }
        };
        Root.KeyboardAccelerators.Add(key);
        AppWindow.Changed += (_, args) =>
        {
            // Exits fullscreen when the presenter changes away from FullScreen while the saved
            // layout exists, for example when the user leaves it through the system. Hiding the
            // window also exits.
            if (args.DidPresenterChange && browserFullscreenLayout is not null
                && AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen)
                browser?.ExitVideoFullscreen();
            if (args.DidVisibilityChange && !AppWindow.IsVisible) browser?.ExitVideoFullscreen();
        };
    }

    /// <summary>
    /// Handles the view's fullscreen request in both directions. Entering saves the layout and
    /// hides the chrome; leaving puts back exactly what was saved.
    /// </summary>
    private void ChangeBrowserFullscreen(BrowserView owner, bool enabled)
    {
        if (enabled)
        {
            // Refuses when the view is not the active browser shown in PageHost, the app is in the
            // background, the window is hidden, or any dialog is open. The view is told to exit so
            // its own state does not stay in fullscreen.
            if (browser != owner || !ReferenceEquals(PageHost.Content, owner)
                || backgroundSince is not null || !AppWindow.IsVisible
                || AccountDialogHost.IsHitTestVisible || operationsDialog is not null
                || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen || sidebarAccountDialogOpen)
            {
                owner.ExitVideoFullscreen();
                return;
            }
            // A repeated enable keeps the first snapshot, so restoring still returns to the
            // pre-fullscreen layout.
            if (browserFullscreenLayout is not null) return;
            // The snapshot is taken before anything changes, because the disable branch restores
            // from it.
            browserFullscreenLayout = new(
                AppWindow.Presenter, SidebarColumn.Width, Sidebar.Visibility, TitleGrid.Visibility,
                PageHost.Margin, Grid.GetRow(PageHost), Grid.GetRowSpan(PageHost));
            try
            {
                SidebarColumn.Width = new GridLength(0);
                Sidebar.Visibility = TitleGrid.Visibility = Visibility.Collapsed;
                PageHost.Margin = new Thickness(0);
                Grid.SetRow(PageHost, 0);
                Grid.SetRowSpan(PageHost, 2);
                AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                Root.UpdateLayout();
            }
            catch (Exception)
            {
                // On failure the view is told to leave fullscreen. The snapshot stays set until
                // the disabled branch runs.
                owner.ExitVideoFullscreen();
            }
            return;
        }
        // A disable with no snapshot does nothing. The field is cleared before restoring, so a
        // second disable is a no-op.
        if (browserFullscreenLayout is not { } layout) return;
        browserFullscreenLayout = null;
        SidebarColumn.Width = layout.SidebarWidth;
        Sidebar.Visibility = layout.SidebarVisibility;
        TitleGrid.Visibility = layout.TitleVisibility;
        PageHost.Margin = layout.PageMargin;
        Grid.SetRow(PageHost, layout.PageRow);
        Grid.SetRowSpan(PageHost, layout.PageSpan);
        AppWindow.SetPresenter(layout.Presenter);
        Root.UpdateLayout();
    }

    /// <summary>
    /// The request is assigned as a single delegate, which replaces any earlier one, while the
    /// ended notice is added as an event handler.
    /// </summary>
    private BrowserView AttachBrowserPictureInPicture(BrowserView view)
    {
        view.PictureWindowRequested = EnterPictureWindow;
        view.PictureWindowEnded += RestorePictureWindow;
        return view;
    }

    private void InitializeBrowserPictureInPicture()
    {
        // The return button sits at the top right and spans both grid rows. It is hidden until
        // picture-in-picture starts.
        pictureReturnButton = new Button();
        pictureReturnButton.Visibility = Visibility.Collapsed;
        pictureReturnButton.HorizontalAlignment = HorizontalAlignment.Right;
        pictureReturnButton.VerticalAlignment = VerticalAlignment.Top;
        pictureReturnButton.Margin = new Thickness(8, 38, 8, 0);
        pictureReturnButton.Padding = new Thickness(10, 4, 10, 4);
        pictureReturnButton.CornerRadius = new CornerRadius(8);
        SetLocalContent(pictureReturnButton, "返回浏览器");
        SetLocalToolTip(pictureReturnButton, "退出画中画并返回浏览器");
        pictureReturnButton.Click += (_, _) => browser?.ExitVideoPictureInPicture();
        Grid.SetRowSpan(pictureReturnButton, 2);
        ContentGrid.Children.Add(pictureReturnButton);
        var key = new KeyboardAccelerator { Key = VirtualKey.Escape };
        key.Invoked += (_, args) =>
        {
            if (browser?.VideoPictureInPicture == true)
            {
                browser.ExitVideoPictureInPicture();
                args.Handled = true;
            }
        };
        Root.KeyboardAccelerators.Add(key);
        AppWindow.Changed += (_, args) =>
        {
            // Only acts while a picture-in-picture snapshot exists. It exits with pause when the
            // presenter leaves CompactOverlay or the window is hidden.
            if (pictureWindowLayout is null) return;
            if ((args.DidPresenterChange && AppWindow.Presenter.Kind != AppWindowPresenterKind.CompactOverlay)
                || (args.DidVisibilityChange && !AppWindow.IsVisible))
                browser?.ExitVideoPictureInPicture(pause: true);
        };
    }

    /// <summary>
    /// Returns to the view whether the window switched. Compared with fullscreen, it also needs no
    /// client modals, neither mode already active, and the Browser route shown.
    /// </summary>
    private bool EnterPictureWindow(BrowserView owner)
    {
        if (clientModalCount != 0 || pictureWindowLayout is not null || browserFullscreenLayout is not null || browser != owner
            || !ReferenceEquals(PageHost.Content, owner) || state.Route != ShellRoute.Browser || backgroundSince is not null
            || !AppWindow.IsVisible || AccountDialogHost.IsHitTestVisible || operationsDialog is not null
            || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen || sidebarAccountDialogOpen)
            return false;
        // Position and size are saved because compact overlay changes the window bounds.
        // RestorePictureWindow moves the window back to them.
        var bounds = new Windows.Graphics.RectInt32(AppWindow.Position.X, AppWindow.Position.Y,
            AppWindow.Size.Width, AppWindow.Size.Height);
        pictureWindowLayout = new(AppWindow.Presenter, bounds, SidebarColumn.Width, Sidebar.Visibility, TitleGrid.Visibility,
            PageHost.Margin, Grid.GetRow(PageHost), Grid.GetRowSpan(PageHost));
        try
        {
            SidebarColumn.Width = new GridLength(0);
            Sidebar.Visibility = TitleGrid.Visibility = Visibility.Collapsed;
            PageHost.Margin = new Thickness(0);
            Grid.SetRow(PageHost, 0);
            Grid.SetRowSpan(PageHost, 2);
            AppWindow.SetPresenter(CompactOverlayPresenter.Create());
            pictureReturnButton.Visibility = Visibility.Visible;
            Root.UpdateLayout();
            // Success is reported only if the presenter actually became compact overlay, since the
            // platform may not honour the change; then the layout change is undone as on failure.
            if (AppWindow.Presenter.Kind == AppWindowPresenterKind.CompactOverlay) return true;
            RestorePictureWindow();
            return false;
        }
        catch (Exception)
        {
            RestorePictureWindow();
            return false;
        }
    }

    /// <summary>
    /// Safe to call more than once, because the snapshot is cleared first. Presenter and bounds
    /// errors are swallowed so the layout update below still runs.
    /// </summary>
    private void RestorePictureWindow()
    {
        if (pictureWindowLayout is not { } layout) return;
        pictureWindowLayout = null;
        pictureReturnButton.Visibility = Visibility.Collapsed;
        SidebarColumn.Width = layout.SidebarWidth;
        Sidebar.Visibility = layout.SidebarVisibility;
        TitleGrid.Visibility = layout.TitleVisibility;
        PageHost.Margin = layout.PageMargin;
        Grid.SetRow(PageHost, layout.PageRow);
        Grid.SetRowSpan(PageHost, layout.PageSpan);
        try
        {
            AppWindow.SetPresenter(layout.Presenter);
            AppWindow.MoveAndResize(layout.Bounds);
        }
        catch (Exception)
        {
        }
        Root.UpdateLayout();
    }

    /// <summary>
    /// Forwards to the confirm flow with the two optional arguments left null.
    /// </summary>
    private Task DownloadBrowserResourceAsync(BrowserTab tab, Uri url, string kind)
        => ConfirmResourceDownloadAsync(tab, url, kind, null, null);

    /// <summary>
    /// Keeps the URL path's lowercased extension only if it is in the allowed list; otherwise a
    /// name is chosen from the kind. For example, "/a/Clip.MP4" gives "mp4", and "/x/run.exe" with
    /// kind "video" gives "video".
    /// </summary>
    private static string ResourceExtension(Uri url, string kind)
    {
        var extension = Path.GetExtension(url.AbsolutePath).TrimStart('.').ToLowerInvariant();
        ReadOnlySpan<string> allowed = ["mp4", "webm", "mov", "m4v", "ogv", "mp3", "m4a", "wav", "ogg", "flac", "jpg", "jpeg", "png", "webp", "avif", "gif", "pdf", "zip", "7z", "txt", "csv", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "epub"];
        return allowed.Contains(extension) ? extension : kind switch { "image" => "img", "video" => "video", "audio" => "audio", _ => "bin" };
    }

    private static string ResourceFileName(Uri url, string kind)
    {
        // The name is unescaped, then characters invalid in file names, control characters and the
        // bidirectional embedding, override and isolate marks are removed. At most 100 characters
        // are kept before leading and trailing dots and spaces are trimmed. For example,
        // "/files/My%20Report.pdf" becomes "My Report.pdf".
        var raw = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(url.AbsolutePath));
        var safe = new string(raw.Where(c => !Path.GetInvalidFileNameChars().Contains(c)
            && !char.IsControl(c) && c is not ('\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069')).Take(100).ToArray()).Trim('.', ' ');
        // An empty result falls back to a fixed default base name.
        return (string.IsNullOrEmpty(safe) ? "网页资源" : safe) + "." + ResourceExtension(url, kind);
    }

    private void CancelBrowserSearch()
    {
        // Does nothing when no search is running.
        browserSearchLifetime?.Cancel();
    }
}
