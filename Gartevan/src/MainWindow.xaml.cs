/*
 * Builds the search and channel-binding dialogs, starts checkout, and keeps visible text attached
 * to localization keys through WindowsClientText so it can be re-rendered later. Both dialogs
 * claim the shared operationsDialog slot and refuse to open while promotion, trial or checkout
 * dialogs or account work are active. Each captures the signed-in uid and the repository's session
 * generation. A 100 ms DispatcherTimer closes the dialog once either changes, and every awaited
 * result is checked again before it touches the UI. Account notices are held either as a localized
 * key with arguments or as raw user text, and setting one form clears the other.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Gartevan.Data;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using WinRT;
using WinRT.Interop;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the search dialog for the given tab only when no other dialog or account work is in
    /// progress. Without a signed-in account it sets a localized notice and sends the user to the
    /// account page instead.
    /// </summary>
    async Task ShowBrowserSearchAsync(BrowserTab tab)
    {
        if (operationsDialog is not null || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen ||
            accountBusy)
            return;
        var owner = account?.Current;
        if (owner is null)
        {
            SetLocalAccountNotice("请先登录后使用 BYD 搜索。");
            Navigate(ShellRoute.Account);
            return;
        }
        // The repository, owner and generation captured here are what the owner timer and the
        // final consent reset compare against. The dialog stays tied to the session that opened
        // it.
        var repository = account!;
        var generation = repository.SessionGeneration;
        // The lifetime is cancelled when the dialog closes or the session changes. It is disposed
        // only in the outer finally, after the inner cleanup has finished using it.
        var lifetime = new CancellationTokenSource();
        try
        {
            // The inner finally clears this field only while it still holds this lifetime, so a
            // newer dialog's value is not erased.
            browserSearchLifetime = lifetime;
            var content = new StackPanel { Width = 480, Spacing = 12, Padding = new Thickness(24) };
            content.Children.Add(LocalBrowserToolText("BYD 搜索", 22, "BydInk"));
            content.Children.Add(LocalBrowserToolText(
                "网页检索和输入联想会将关键词发送到 BYD 搜索服务，再由该服务请求公开搜索引擎；这些公开引擎会收到关键词。可选摘要由自部署模型根据检索来源生成。原地址栏仍使用你选择的外部搜索引擎。",
                14, "BydSecondary"));
            var query = new TextBox { Name = "SearchQuery" };
            BrowserLocalText.Placeholder(query, "输入 1–512 字关键词");
            // Both consents start unchecked, so nothing is uploaded until the user opts in.
            var consent = new CheckBox { Name = "SearchConsent", IsChecked = false };
            BrowserLocalText.Content(consent, "我同意将关键词经 BYD 搜索服务发送给公开搜索引擎，用于网页检索及输入联想");
            var aiConsent = new CheckBox { Name = "SearchAIConsent", IsChecked = false };
            BrowserLocalText.Content(aiConsent, "同时同意将关键词及检索来源交给自部署模型生成摘要");
            var notice = LocalBrowserToolText("未同意前不会上传关键词。关闭、撤回或换号立即取消。", 13,
                "BydSecondary");
            notice.Name = "SearchNotice";
            var suggestions = new StackPanel { Spacing = 4 };
            suggestions.Name = "SearchSuggestions";
            var rows = new StackPanel { Spacing = 12 };
            rows.Name = "SearchResults";
            var pageLabel = LocalBrowserToolText("", 13, "BydSecondary");
            // The page label is bound as a template with a page argument, so its text can be
            // re-rendered with new page numbers.
            BrowserLocalText.SetText(pageLabel, "第 {page} 页",
                new Dictionary<string, string> { ["page"] = "1" });
            pageLabel.Name = "SearchPage";
            var previous = DesignAction("上一页", false, false);
            BrowserLocalText.Content(previous, "上一页");
            previous.Name = "SearchPrevious";
            // The pager starts disabled and is enabled only by search results.
            previous.IsEnabled = false;
            var next = DesignAction("下一页", false, false);
            BrowserLocalText.Content(next, "下一页");
            next.Name = "SearchNext";
            next.IsEnabled = false;
            var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            pager.Children.Add(previous);
            pager.Children.Add(pageLabel);
            pager.Children.Add(next);
            content.Children.Add(query);
            content.Children.Add(consent);
            content.Children.Add(aiConsent);
            content.Children.Add(suggestions);
            content.Children.Add(notice);
            content.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 340,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            content.Children.Add(pager);
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "BYD 搜索",
                Content = content,
                PrimaryButtonText = "搜索",
                CloseButtonText = "关闭"
            };
            BrowserLocalText.Dialog(dialog);
            // FinishDesignDialog hands back the dialog's button controls, whose content is then
            // rebound to localization keys.
            var buttons = FinishDesignDialog(dialog, content, false, true);
            BrowserLocalText.Content(buttons.Primary, "搜索");
            BrowserLocalText.Content(buttons.Close, "关闭");
            // Claiming operationsDialog makes the guard at the top of this method and the other
            // dialog methods reject a second dialog.
            operationsDialog = dialog;
            // The dialog's state and its search and consent handlers live in BrowserSearchDialog;
            // this method only builds it.
            var search = new BrowserSearchDialog
            {
                window = this, repository = repository, owner = owner, generation = generation, lifetime = lifetime,
                buttons = buttons, previous = previous, next = next, rows = rows, suggestions = suggestions,
                pageLabel = pageLabel, notice = notice, query = query, consent = consent, ai = aiConsent, tab = tab, dialog = dialog,
            };
            // Every edit resets the current search. Text without a NUL character and with a
            // trimmed length of at most 512 then starts a 200 ms debounce. Typing three characters
            // quickly cancels the first two delays, so only the last one can fire.
            query.TextChanged += (_, _) =>
            {
                search.ResetSearch();
                if (!query.Text.Contains('\0') &&
                    query.Text.Trim().Length <= 512)
                {
                    // The previous debounce source is cancelled and disposed before being
                    // replaced, so only one delay is ever live.
                    search.suggest?.Cancel(); search.suggest?.Dispose();
                    var currentSuggest = new CancellationTokenSource();
                    search.suggest = currentSuggest;
                    // The continuation runs off the UI thread. A cancelled delay ends with the
                    // Canceled status and does nothing.
                    _ = Task.Delay(200, currentSuggest.Token).ContinueWith(task =>
                    {
                        if (task.Status != TaskStatus.RanToCompletion ||
                            currentSuggest.IsCancellationRequested)
                            return;
                        // Work is marshalled back to the UI thread, where every condition is
                        // checked again because state may have changed during the delay.
                        _ = DispatcherQueue.TryEnqueue(() =>
                        {
                            // The suggestion is shown only if all of these still hold: the dialog
                            // is alive, this debounce is still the latest, this dialog still owns
                            // the slot, and the text is valid. Text that is empty after trimming
                            // shows nothing here, although it did pass the outer check.
                            if (lifetime.IsCancellationRequested ||
                                currentSuggest != search.suggest ||
                                operationsDialog != dialog ||
                                query.Text.Contains('\0') ||
                                query.Text.Trim().Length is < 1 or > 512)
                                return;
                            // Only a local notice line is shown, and no request is made at this
                            // point.
                            suggestions.Children.Clear();
                            suggestions.Children.Add(
                                LocalBrowserToolText(
                                    "建议仅来自原始输入与本机历史，不会被发送。",
                                    13, "BydSecondary"));
                        });
                    });
                }
            };
            // Every change of either consent is saved before anything else is sent, and clears the
            // results.
            consent.Checked += async (_, _) => { aiConsent.IsEnabled = true; await search.ConsentChanged(); };
            // Saving starts before the AI box is unchecked. The AI box's Unchecked handler then
            // sees the main consent already false and skips its own save, so one withdrawal causes
            // a single save.
            consent.Unchecked += async (_, _) =>
            {
                var saving = search.ConsentChanged();
                aiConsent.IsChecked = false;
                aiConsent.IsEnabled = false;
                buttons.Primary.IsEnabled = false;
                await saving;
            };
            aiConsent.Checked += async (_, _) => await search.ConsentChanged();
            // Withdrawing AI consent is saved only while the main consent is still on. When the
            // main box is unchecked, its own handler covers both.
            aiConsent.Unchecked += async (_, _) => { if (consent.IsChecked == true) await search.ConsentChanged(); };
            buttons.Primary.Click += async (_, _) => await search.Search(1);
            // Previous is enabled only when page > 1 and Next only when the service reported a
            // further page (at most page 10), so the page stays between 1 and 10.
            previous.Click += async (_, _) => await search.Search(search.page - 1);
            next.Click += async (_, _) => await search.Search(search.page + 1);
            buttons.Close.Click += (_, _) => dialog.Hide();
            // Closing is refused while a search request is running. Otherwise the lifetime is
            // cancelled so pending debounces and requests stop.
            dialog.Closing += (_, arguments) =>
            {
                if (search.busy)
                    arguments.Cancel = true;
                else
                    lifetime.Cancel();
            };
            // The timer polls every 100 ms. Any change of the signed-in uid or the session
            // generation clears the query, results and suggestions, disables the buttons, and
            // hides the dialog.
            var ownerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            ownerTimer.Tick += (_, _) =>
            {
                if (account?.Current?.Uid == owner.Uid && account.SessionGeneration == generation)
                    return;
                notice.Text = "登录状态已经更新，搜索结果不再适用。";
                buttons.Primary.IsEnabled = previous.IsEnabled = next.IsEnabled = false;
                lifetime.Cancel();
                ownerTimer.Stop();
                query.Text = "";
                rows.Children.Clear();
                suggestions.Children.Clear();
                dialog.Hide();
            };
            ownerTimer.Start();
            try
            {
                // The dialog is awaited here, and the finally below runs however it ended.
                await ShowAccountDialogAsync(dialog);
            }
            finally
            {
                // All in-flight search and suggestion work is cancelled, and the inputs are wiped,
                // so nothing from this session remains in the controls.
                lifetime.Cancel();
                search.request?.Cancel();
                search.suggest?.Cancel();
                ownerTimer.Stop();
                query.Text = "";
                rows.Children.Clear();
                suggestions.Children.Clear();
                if (ReferenceEquals(browserSearchLifetime, lifetime))
                    browserSearchLifetime = null;
                if (ReferenceEquals(operationsDialog, dialog))
                    operationsDialog = null;
                // Both consents are reset to false only while the same owner and generation are
                // still signed in. CancellationToken.None is used because the lifetime is already
                // cancelled. An InvalidOperationException is ignored, and any other exception
                // propagates.
                if (repository.Current?.Uid == owner.Uid &&
                    repository.SessionGeneration == generation)
                {
                    try
                    { await repository.SetBrowserSearchConsentAsync(
                          false, false, owner.Uid, generation, CancellationToken.None); }
                    catch (InvalidOperationException) { }
                }
            }
        }
        finally { lifetime.Dispose(); }
    }

    /// <summary>
    /// The getter returns the localized notice's key when one is set, otherwise the raw text. The
    /// setter stores raw text and drops any localized notice.
    /// </summary>
    string? accountNotice
    {
        get => localAccountNotice?.Key ?? rawAccountNotice;
        set
        {
            rawAccountNotice = value;
            localAccountNotice = null;
        }
    }

    /// <summary>
    /// The argument dictionaries are copied, so later changes by the caller do not alter the stored
    /// notice. The raw text is cleared so the localized form wins.
    /// </summary>
    void SetLocalAccountNotice(string key, IReadOnlyDictionary<string, string>? arguments = null,
        IReadOnlyDictionary<string, string>? localizedArguments = null)
    {
        localAccountNotice = new BusinessNotice(key,
            arguments is null ? null : new Dictionary<string, string>(arguments),
            localizedArguments is null ? null : new Dictionary<string, string>(localizedArguments));
        rawAccountNotice = null;
    }

    /// <summary>
    /// Copies a notice from an existing TextBlock. If the TextBlock has a "text" binding, its key
    /// and both argument sets are reused. Otherwise its current literal Text becomes a raw notice.
    /// </summary>
    void SetAccountNoticeFrom(TextBlock source)
    {
        if (WindowsClientText.CopyBinding(source, "text") is { } binding)
        {
            SetLocalAccountNotice(binding.Key, binding.Arguments, binding.LocalizedArguments);
            return;
        }
        accountNotice = source.Text;
    }

    /// <summary>
    /// A localized notice is bound so it can be re-rendered. A raw notice goes through SetUserText,
    /// which unbinds first, and a missing notice shows as empty text.
    /// </summary>
    void PresentAccountNotice(TextBlock target)
    {
        if (localAccountNotice is { } notice)
        {
            WindowsClientText.Bind(target, notice.Key,
                (element, value) => ((TextBlock)element).Text = value,
                "text", notice.Arguments, notice.LocalizedArguments);
            return;
        }
        SetUserText(target, rawAccountNotice ?? "");
    }

    /// <summary>
    /// Creates an empty TextBlock and immediately shows the current account notice in it.
    /// </summary>
    TextBlock AccountNoticeText(double size = 14, string color = "BydSecondary")
    {
        var text = Text("", size, color);
        PresentAccountNotice(text);
        return text;
    }

    /// <summary>
    /// Each Bind call names a slot ("text", "tooltip", "automation-name" and so on), so several
    /// bindings can live on one element. Unbind removes a slot by the same name.
    /// </summary>
    static void SetLocalToolTip(DependencyObject target, string key)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ToolTipService.SetToolTip((DependencyObject)element, value),
            "tooltip", null, null);
    }

    static void SetLocalAutomationName(DependencyObject target, string key,
        IReadOnlyDictionary<string, string>? localArguments = null)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => AutomationProperties.SetName((DependencyObject)element, value),
            "automation-name", null, localArguments);
    }

    /// <summary>
    /// The caption shows the first that applies, in this order: the account notice, the VPN notice,
    /// the connected node's own name, then a fixed localized state. A node name that is only a
    /// local fallback is replaced by a localized label.
    /// </summary>
    void PresentVpnCaption()
    {
        if (vpnCaption is null)
            return;
        if (accountNotice is not null)
        {
            PresentAccountNotice(vpnCaption);
            return;
        }
        if (vpn.Notice is { } notice)
        {
            SetLocalText(vpnCaption, notice);
            return;
        }
        if (vpn.Connected && vpn.NodeName is { } node && !vpn.NodeNameIsLocalFallback)
        {
            // The node name is shown as user text, so it is never translated.
            SetUserText(vpnCaption, node);
            return;
        }
        SetLocalText(vpnCaption, vpn.Connected
            ? vpn.NodeNameIsLocalFallback ? "自动匹配线路" : "VPN 已连接"
            : "尚未建立 VPN 连接");
    }

    /// <summary>
    /// The clock shows the first that applies, in this order: a sign-in prompt, member benefits,
    /// the active trial's remaining time, then the ended or not-yet-started state.
    /// </summary>
    void PresentTrialClock()
    {
        if (trialClock is null)
            return;
        var profile = account?.Current;
        if (profile is null)
        {
            SetLocalText(trialClock, "登录后查看试用状态与会员权益");
            return;
        }
        if (profile.Subscription.IsMember)
        {
            SetLocalText(trialClock, "账号权益四端通用");
            return;
        }
        if (profile.Trial.Status == "active")
        {
            SetLocalTemplate(trialClock, "试用剩余 {time}", new Dictionary<string, string>
            {
                ["time"] = TimeSpan.FromSeconds(profile.Trial.Remaining(accountClient.Now))
                    .ToString("hh\\:mm\\:ss")
            });
            return;
        }
        SetLocalText(trialClock, profile.Trial.HasEnded ? "免费试用已结束" : "点击连接开始免费试用");
    }

    /// <summary>
    /// The bonus template is chosen only when bonus &gt; 0, for example 30 and 7 gives the
    /// days-plus-bonus template. With a bonus of 0 the days-only template is used, although both
    /// arguments are always passed. Numbers use the invariant culture.
    /// </summary>
    static TextBlock LocalPlanDuration(int days, int bonus, double size = 14, string color = "BydSecondary") =>
        LocalTemplate(bonus > 0 ? "{days} 天 + 赠送 {bonus} 天" : "{days} 天", new Dictionary<string, string>
        {
            ["days"] = days.ToString(CultureInfo.InvariantCulture),
            ["bonus"] = bonus.ToString(CultureInfo.InvariantCulture)
        }, size, color);

    /// <summary>
    /// A convenience overload for a template with a single named argument.
    /// </summary>
    static TextBlock LocalTemplate(string key, string name, string value, double size = 14,
        string color = "BydInk") =>
        LocalTemplate(key, new Dictionary<string, string> { [name] = value }, size, color);

    static TextBlock LocalTemplate(string key, IReadOnlyDictionary<string, string> arguments,
        double size = 14, string color = "BydInk")
    {
        var text = Text("", size, color);
        SetLocalTemplate(text, key, arguments);
        return text;
    }

    static void SetLocalTemplate(TextBlock target, string key, IReadOnlyDictionary<string, string> arguments)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ((TextBlock)element).Text = value,
            "text", arguments, null);
    }

    /// <summary>
    /// Like LocalTemplate, but it also passes a second, localized argument set to Bind.
    /// </summary>
    static TextBlock LocalTemplateParts(string key, IReadOnlyDictionary<string, string> arguments,
        IReadOnlyDictionary<string, string> localizedArguments, double size = 14, string color = "BydInk")
    {
        var text = Text("", size, color);
        SetLocalTemplateParts(text, key, arguments, localizedArguments);
        return text;
    }

    static void SetLocalTemplateParts(TextBlock target, string key, IReadOnlyDictionary<string, string> arguments,
        IReadOnlyDictionary<string, string> localizedArguments)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ((TextBlock)element).Text = value,
            "text", arguments, localizedArguments);
    }

    /// <summary>
    /// Builds the button through OperationsButton, then rebinds its content to the key so it
    /// follows the language.
    /// </summary>
    Button LocalBusinessButton(string key, Action action, bool primary = false)
    {
        var button = OperationsButton(key, action, primary);
        SetLocalContent(button, key);
        return button;
    }

    static Button LocalDesignAction(string key, bool primary = false, bool gold = false)
    {
        var button = DesignAction(key, primary, gold);
        SetLocalContent(button, key);
        return button;
    }

    /// <summary>
    /// For buttons, a fixed Height is turned into a MinHeight and Height becomes automatic. For
    /// example, Height 40 with MinHeight 0 becomes MinHeight 40, which lets longer translated text
    /// wrap and grow the button. A wrapping, centred template is added only when the button has
    /// none.
    /// </summary>
    static void SetLocalContent(ContentControl target, string key,
        IReadOnlyDictionary<string, string>? arguments = null,
        IReadOnlyDictionary<string, string>? localizedArguments = null)
    {
        if (target is Button button)
        {
            if (!double.IsNaN(button.Height))
            {
                button.MinHeight = Math.Max(button.MinHeight, button.Height);
                button.Height = double.NaN;
            }
            button.ContentTemplate ??= (DataTemplate)XamlReader.Load(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Text='{Binding}' TextWrapping='Wrap' TextAlignment='Center'/></DataTemplate>");
        }
        WindowsClientText.Bind(target, key,
            (element, value) => ((ContentControl)element).Content = value,
            "content", arguments, localizedArguments);
    }

    /// <summary>
    /// Headers are supported only on TextBox and PasswordBox. Any other element throws when the
    /// binding writes its value.
    /// </summary>
    static void SetLocalHeader(DependencyObject target, string key)
    {
        WindowsClientText.Bind(target, key, (element, value) =>
        {
            if (element is TextBox box)
            {
                box.Header = value;
                return;
            }
            if (element is PasswordBox password)
            {
                password.Header = value;
                return;
            }
            throw new ArgumentException("Unsupported local header.");
        }, "header", null, null);
    }

    static void SetLocalPlaceholder(TextBox target, string key)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ((TextBox)element).PlaceholderText = value,
            "placeholder", null, null);
    }

    static void SetLocalDialogTitle(ContentDialog target, string key,
        IReadOnlyDictionary<string, string>? arguments = null)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ((ContentDialog)element).Title = value,
            "title", arguments, null);
    }

    static void SetLocalDialogPrimary(ContentDialog target, string key)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ((ContentDialog)element).PrimaryButtonText = value,
            "primary", null, null);
    }

    static void SetLocalDialogClose(ContentDialog target, string key)
    {
        WindowsClientText.Bind(target, key,
            (element, value) => ((ContentDialog)element).CloseButtonText = value,
            "close", null, null);
    }

    /// <summary>
    /// Removing the "text" binding first stops a later language refresh from overwriting the
    /// literal value.
    /// </summary>
    static void SetUserText(TextBlock target, string value)
    {
        WindowsClientText.Unbind(target, "text");
        target.Text = value;
    }

    /// <summary>
    /// Shows the channel dialog for the signed-in profile under the same single-dialog guards, plus
    /// the sidebar account dialog flag. The uid, session generation and operations view generation
    /// captured here define when the dialog is stale.
    /// </summary>
    async Task ShowChannelAsync()
    {
        var repository = account;
        if (repository?.Current is not { } profile || operationsDialog is not null || sidebarAccountDialogOpen ||
            promotionDialogOpen || trialDialogOpen || checkoutDialogOpen || accountBusy)
            return;
        var uid = profile.Uid;
        var generation = repository.SessionGeneration;
        var view = operationsViewGeneration;
        var lifetime = new CancellationTokenSource();
        try
        {
            var token = lifetime.Token;
            // These locals are shared by the closures below. Closed marks the dialog as finished,
            // and busy marks a bind request in flight.
            var closed = false;
            var busy = false;
            var content = new StackPanel { Spacing = 16 };
            var summary = LocalText("正在读取渠道信息…", 14, "BydInk");
            summary.Name = "ChannelSummary";
            // The code field stays hidden and disabled until the lookup reports that no channel
            // code is bound yet.
            var codeField = new TextBox
            {
                Name = "ChannelCode",
                Header = "渠道码",
                MaxLength = 64,
                IsEnabled = false,
                Visibility = Visibility.Collapsed
            };
            SetLocalHeader(codeField, "渠道码");
            var notice = Text("", 14, "BydInk");
            notice.Name = "ChannelNotice";
            content.Children.Add(summary);
            content.Children.Add(codeField);
            content.Children.Add(notice);
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "渠道信息",
                Content = content,
                CloseButtonText = "关闭",
                PrimaryButtonText = "绑定",
                IsPrimaryButtonEnabled = false,
                DefaultButton = ContentDialogButton.Close
            };
            SetLocalDialogTitle(dialog, "渠道信息");
            SetLocalDialogPrimary(dialog, "绑定");
            SetLocalDialogClose(dialog, "关闭");
            operationsDialog = dialog;
            var ownerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // The dialog is current only if all of these hold: it is not closed, not cancelled,
            // the view generation is unchanged, it still owns the slot, and the same uid and
            // generation are signed in. Every async result is gated on this.
            bool Current() =>
                !closed && !token.IsCancellationRequested && operationsViewGeneration == view &&
                ReferenceEquals(operationsDialog, dialog) && repository.Current?.Uid == uid &&
                repository.SessionGeneration == generation;
            // Marks the dialog finished, cancels its requests, and clears operationsInvalidation
            // only when that entry still belongs to this dialog.
            void Finish()
            {
                closed = true;
                lifetime.Cancel();
                if (operationsInvalidation is { } pending && ReferenceEquals(pending.Dialog, dialog))
                    operationsInvalidation = null;
            }
            // Registers a callback that other code can use to end this dialog and hide it.
            operationsInvalidation = (dialog, () =>
            {
                Finish();
                dialog.Hide();
            });
            // Closing is blocked only during a bind for a dialog that is still current. A stale
            // dialog can always close.
            dialog.Closing += (_, arguments) =>
            {
                if (busy && Current())
                    arguments.Cancel = true;
            };
            dialog.Closed += (_, _) => closed = true;
            ownerTimer.Tick += (_, _) =>
            {
                if (Current())
                    return;
                ownerTimer.Stop();
                dialog.Hide();
            };
            // Cancelling the click keeps the dialog open. An empty trimmed code, a running bind,
            // or a stale dialog is ignored.
            dialog.PrimaryButtonClick += async (_, arguments) =>
            {
                arguments.Cancel = true;
                var code = codeField.Text.Trim();
                if (busy || code.Length == 0 || !Current())
                    return;
                busy = true;
                dialog.IsPrimaryButtonEnabled = false;
                codeField.IsEnabled = false;
                try
                {
                    // The dialog is checked again after the await, because the session may have
                    // changed while binding.
                    await repository.BindChannelAsync(code, generation, token);
                    if (!Current())
                        return;
                    SetLocalTemplate(summary, "已绑定渠道：{code}",
                        new Dictionary<string, string> { ["code"] = code });
                    codeField.Visibility = Visibility.Collapsed;
                    // The key binding is removed before the text is emptied, so a refresh cannot
                    // bring it back. An empty PrimaryButtonText hides the button once the code is
                    // bound.
                    WindowsClientText.Unbind(dialog, "primary");
                    dialog.PrimaryButtonText = "";
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception problem)
                {
                    if (!Current())
                        return;
                    // On failure, the field and the button are re-enabled for a retry, and the
                    // error is shown as a localized notice.
                    codeField.IsEnabled = true;
                    dialog.IsPrimaryButtonEnabled = true;
                    SetLocalText(notice, AccountError(problem));
                }
                finally
                {
                    busy = false;
                }
            };
            ownerTimer.Start();
            try
            {
                // The dialog is shown without awaiting, so the loading summary is visible while
                // the channel request runs. It is awaited afterwards.
                var showing = ShowAccountDialogAsync(dialog);
                try
                {
                    var channel = await repository.ChannelAsync(generation, token);
                    if (Current())
                    {
                        // A missing channel_code property throws, and the catch below turns that
                        // into a notice. A JSON null is treated as no bound code.
                        string bound = channel.GetProperty("channel_code").GetString() ?? "";
                        if (bound.Length > 0)
                            SetLocalTemplate(summary, "已绑定渠道：{code}",
                                new Dictionary<string, string> { ["code"] = bound });
                        else
                            SetLocalText(summary, "填写推荐方提供的渠道码。绑定后不可更改。");
                        // An empty code shows the input and the Bind button. Any bound code hides
                        // them and shows the code in the summary.
                        codeField.Visibility = bound.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                        codeField.IsEnabled = bound.Length == 0;
                        if (bound.Length == 0)
                        {
                            SetLocalDialogPrimary(dialog, "绑定");
                        }
                        else
                        {
                            WindowsClientText.Unbind(dialog, "primary");
                            dialog.PrimaryButtonText = "";
                        }
                        dialog.IsPrimaryButtonEnabled = bound.Length == 0;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception problem)
                {
                    if (Current())
                        SetLocalText(notice, AccountError(problem));
                }
                await showing;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception problem)
            {
                if (Current())
                    SetLocalText(notice, AccountError(problem));
            }
            finally
            {
                // Runs on every exit, so the invalidation entry, the timer and the shared slot
                // never outlive the dialog.
                Finish();
                ownerTimer.Stop();
                if (ReferenceEquals(operationsDialog, dialog))
                    operationsDialog = null;
            }
        }
        finally { lifetime.Dispose(); }
    }

    /// <summary>
    /// Starts an order for the selected plan. Signed-out users go to the account page. Nothing
    /// happens without a selected plan, or while an order is starting or a related dialog is open.
    /// </summary>
    async Task BeginCheckout(Button button)
    {
        if (account?.Current is null)
        {
            Navigate(ShellRoute.Account);
            return;
        }
        if (selectedPlanId is null || checkoutStarting || checkoutDialogOpen || promotionDialogOpen ||
            trialDialogOpen)
            return;
        // The generation, payment channel and plan are captured before the await, so later changes
        // to the fields do not affect this order.
        var generation = account.SessionGeneration;
        var channel = preferredPaymentChannel;
        var plan = selectedPlanId;
        button.IsEnabled = false;
        checkoutStarting = true;
        // Each click creates a new 32-hex-digit request id that is sent with the order.
        var requestId = Guid.NewGuid().ToString("N");
        try
        {
            var order = await account.CreateOrderAsync(plan, channel, requestId, generation,
                CancellationToken.None);
            // If the session changed while the order was being created, the result is dropped
            // without showing checkout.
            if (account.SessionGeneration != generation)
                return;
            // The starting flag is cleared before the checkout dialog opens, so it does not stay
            // set while the dialog is awaited.
            checkoutStarting = false;
            await ShowCheckout(order, generation);
        }
        catch (Exception problem)
        {
            // Any failure becomes both the account notice and an information dialog built from the
            // same localized message.
            var message = AccountError(problem);
            SetLocalAccountNotice(message);
            await ShowAccountInfo("付款暂未完成", message);
        }
        finally
        {
            checkoutStarting = false;
            // The flag is cleared and the button re-enabled on every path, including the early
            // return for a changed session.
            button.IsEnabled = true;
        }
    }
}
