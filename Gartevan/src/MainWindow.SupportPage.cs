/*
 * Builds the Support page as a tree of WinUI controls: a searchable FAQ list on one side, and on
 * the other a ticket list, a compose-or-reply form and the message thread of the selected ticket.
 * One method sets up the state and controls, and local functions share that state through
 * closures. The shared state is the loaded FAQ and ticket lists, their paging cursors, a busy
 * flag, the selected ticket id and a per-draft write key. LoadSupportAsync fills the lists and
 * then calls RefreshQuestions, RefreshTickets and RenderTicket. SubmitAsync writes a ticket or
 * reply and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gartevan.Data;
using Gartevan.Domain.Entities;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gartevan;

public sealed partial class MainWindow
{
    /// <summary>
    /// The Support route: FAQ search and the support tickets (list, thread, new ticket, reply),
    /// built for PageHost.
    /// </summary>
    private UIElement SupportPage()
    {
        var scope = CurrentOperationsScope();
        // When another operation is running, or the operations scope has changed since this build
        // began, a blank Grid is returned and no page state is created.
        if (operationsBusy || !OperationsCurrent(scope)) return new Grid();
        SetLocalText(PageHeading, "操作与支持"); SetLocalText(PageEyebrow, ""); SetLocalText(SupportEyebrow, "");
        SetLocalText(PageSubtitle, "常见问题与客服工单"); SetLocalContent(OpenSupportButton, "客服支持", null, null); SetLocalText(SocialsTitle, "社交媒体");
        Grid? root = null, split = null; Border? right = null; OperationsStack? questions = null, ticketList = null; TextBox? search = null, title = null, message = null;
        StackPanel? thread = null; TextBlock? heading = null, stateLabel = null, notice = null, successNotice = null; Button? send = null;
        var faqs = new List<OperationsContent>(); var faqCursor = ""; var busy = false;
        // The write key goes with every WriteTicketAsync call. It is renewed on a successful send,
        // on New ticket, and on any edit made while not busy. A failed send followed by an
        // unchanged retry therefore reuses the same key.
        var tickets = new List<SupportTicket>(); var ticketCursor = ""; string? selected = null; var writeKey = Guid.NewGuid().ToString("D");
        // Holds tickets created on this page, keyed by the id the server returned. These copies
        // are merged into the ticket list, so a new ticket appears even when the next fetched page
        // does not include it yet.
        var localSubmissionFallbacks = new Dictionary<string, SupportTicket>();
        async Task LoadSupportAsync(bool more = false, bool ticketMore = false, bool preserveSuccess = false)
        {
            // busy is set before the first await. A second call that starts while a load is in
            // flight therefore returns at once.
            if (busy || !OperationsCurrent(scope)) return; busy = true; send!.IsEnabled = false; ticketList!.IsEnabled = false; questions!.IsEnabled = false;
            SetLocalText(notice!, "正在加载客服内容…"); if (!preserveSuccess) SetUserText(successNotice!, "");
            try
            {
                string? faqError = null, ticketError = null;
                if (!ticketMore)
                {
                    try
                    {
                        var page = await account.OperationsContentAsync("faqs", more ? faqCursor : null, scope.Session);
                        // After each await the scope is checked again. A return here still runs
                        // the outer finally, which clears busy and re-enables the controls.
                        if (!OperationsCurrent(scope)) return;
                        if (!more) faqs.Clear();
                        // Items are merged by Id. A duplicate from a later page replaces the older
                        // entry and moves to the end of the list.
                        foreach (var item in page.Items) { faqs.RemoveAll(x => x.Id == item.Id); faqs.Add(item); }
                        // An empty cursor means there is no further page. RefreshQuestions shows
                        // the load-more button only when the cursor is non-empty.
                        faqCursor = page.NextCursor ?? "";
                    }
                    catch (Exception ex) { if (!OperationsCurrent(scope)) return; faqError = AccountError(ex); }
                }
                // FAQ and ticket failures are caught separately, so one list can still refresh
                // when the other request fails.
                if (!more)
                {
                    try
                    {
                        var ticketPage = await account.TicketsAsync(ticketMore ? ticketCursor : null, scope.Session);
                        if (!OperationsCurrent(scope)) return;
                        if (!ticketMore) tickets.Clear();
                        foreach (var item in ticketPage.Items) { tickets.RemoveAll(x => x.Id == item.Id); tickets.Add(item); }
                        ticketCursor = ticketPage.NextCursor ?? "";
                    }
                    catch (Exception ex) { if (!OperationsCurrent(scope)) return; ticketError = AccountError(ex); }
                }
                // A fallback whose id came back from the server is overwritten with the server
                // copy, so the merged entry shows the server's status and messages.
                foreach (var ticket in tickets)
                    if (localSubmissionFallbacks.ContainsKey(ticket.Id)) localSubmissionFallbacks[ticket.Id] = ticket;
                // Any fallback still missing from the list is appended at the end.
                foreach (var fallback in localSubmissionFallbacks.Values.ToArray())
                    if (!tickets.Any(x => x.Id == fallback.Id)) tickets.Add(fallback);
                // The notice template is chosen by which request failed. When both failed, both
                // placeholders are filled, one message per line.
                if (faqError is null && ticketError is null) SetUserText(notice!, "");
                else SetLocalTemplateParts(notice!, faqError is not null && ticketError is not null ? "常见问题：{faq_error}\n工单：{ticket_error}" : faqError is not null ? "常见问题：{faq_error}" : "工单：{ticket_error}", faqError is null ? new Dictionary<string, string> { ["ticket_error"] = ticketError! } : ticketError is null ? new Dictionary<string, string> { ["faq_error"] = faqError } : new Dictionary<string, string> { ["faq_error"] = faqError, ["ticket_error"] = ticketError }, new Dictionary<string, string>());
                // The re-render runs even after a partial failure, so whichever list did load is
                // shown.
                RefreshQuestions(); RefreshTickets(); RenderTicket();
            }
            catch (Exception ex) { if (OperationsCurrent(scope)) SetLocalText(notice!, AccountError(ex)); }
            finally { CheckOperationsPageEnd(scope); busy = false; send.IsEnabled = true; ticketList.IsEnabled = true; questions.IsEnabled = true; }
        }
        // The search only filters FAQs already loaded, so a match on a later page appears only
        // after loading more.
        void RefreshQuestions()
        {
            questions!.Children.Clear(); questions.Children.Add(LocalText("常见问题", 16, "PriralorInk"));
            var query = search!.Text.Trim();
            foreach (var faq in faqs.Where(x => FaqMatches(x, query)).ToArray())
            {
                var button = OperationsButton($"{faq.Title}  ›", () => ShowFaq(faq), false); button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Left; questions.Children.Add(button);
            }
            // The empty-state text tells apart two cases: nothing loaded at all, and loaded items
            // with no match for the query.
            if (!faqs.Any(x => FaqMatches(x, query))) questions.Children.Add(LocalText(faqs.Count == 0 ? "暂无常见问题。" : "当前已加载的问题中暂无匹配项。", 14, "PriralorSecondary"));
            if (faqCursor.Length > 0) questions.Children.Add(LocalBusinessButton("加载更多问题", () => _ = LoadSupportAsync(more: true), false));
        }
        // The detail dialog (with the FAQ image) is ShowFaqArticleAsync.
        Task ShowFaq(OperationsContent faq) => ShowFaqArticleAsync(faq, busy, scope);
        // The list is rebuilt from the start on every refresh, so each button's closure captures
        // the current ticket object.
        void RefreshTickets()
        {
            ticketList!.Children.Clear(); ticketList.Children.Add(LocalText("我的工单", 16, "PriralorInk"));
            // New ticket is ignored while busy. It clears the selection and both fields and issues
            // a fresh write key, which puts the form back into create mode.
            ticketList.Children.Add(LocalBusinessButton("新建工单", () => { if (busy) return; selected = null; title!.Text = ""; message!.Text = ""; writeKey = Guid.NewGuid().ToString("D"); RenderTicket(); }, false)); foreach (var ticket in tickets)
            {
                // SelectTicket receives selected and writeKey by ref so it can change these locals
                // directly. The busy value passed is the one current at click time.
                var button = OperationsButton("", () => SelectTicket(ticket, busy, ref selected, message!, ref writeKey, RenderTicket), false); SetLocalContent(button, "{title} · {status}", new Dictionary<string, string> { ["title"] = ticket.Title }, new Dictionary<string, string> { ["status"] = TicketStatusLabel(ticket.Status) }); button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Left;
                ticketList.Children.Add(button);
            }
            if (tickets.Count == 0) ticketList.Children.Add(LocalText("暂无工单。", 14, "PriralorSecondary"));
            if (ticketCursor.Length > 0) ticketList.Children.Add(LocalBusinessButton("加载更多工单", () => _ = LoadSupportAsync(ticketMore: true), false));
        }
        // When no ticket is selected, or the selected id is no longer in the list, the form is in
        // create mode with the title box visible. When a ticket is selected, the title box is
        // hidden and the heading shows that ticket's title.
        void RenderTicket()
        {
            var current = tickets.FirstOrDefault(x => x.Id == selected); thread!.Children.Clear();
            title!.Visibility = current is null ? Visibility.Visible : Visibility.Collapsed;
            if (current is null) { SetLocalText(heading!, "提交客服工单"); SetLocalText(stateLabel!, "发送后由客服处理，回复状态以后台更新为准。"); }
            else
            {
                SetUserText(heading!, current.Title);
                SetLocalTemplateParts(stateLabel!, "{status} · 点击刷新获取最新回复", new Dictionary<string, string>(), new Dictionary<string, string> { ["status"]=TicketStatusLabel(current.Status)});
            }
            foreach (var message in current?.Messages ?? Array.Empty<TicketMessage>())
            {
                // Only the role "support" gets the support label, and any other role is shown as
                // the user. The time is converted to local time and formatted as month-day
                // hours:minutes.
                var stack = new StackPanel { Spacing = 4 }; stack.Children.Add(LocalTemplateParts("{role} · {time}", new Dictionary<string, string> { ["time"]=message.At.ToLocalTime().ToString("MM-dd HH:mm")}, new Dictionary<string, string> { ["role"]=message.Role == "support" ? "客服" : "我"}, 13, "PriralorSecondary")); var content = Text(message.Text, 14, "PriralorInk"); content.IsTextSelectionEnabled = true; stack.Children.Add(content);
                // Only role "user" gets the tint background, and every other role uses the plain
                // background.
                var bubble = Card(stack, 12); bubble.CornerRadius = new(14); bubble.Background = message.Role == "user" ? Brush("PriralorTint") : Brush("PriralorBackground"); thread!.Children.Add(bubble);
            }
            SetLocalContent(send!, current is null ? "提交工单" : "发送回复", null, null);
        }
        async Task SubmitAsync()
        {
            // The message is always required. The title is required only when creating, because
            // the && binds tighter than ||. A reply with an empty title therefore passes.
            if (busy || !OperationsCurrent(scope)) return; var titleText = title!.Text.Trim(); var messageText = message!.Text.Trim(); if (messageText.Length == 0 || selected is null && titleText.Length == 0) { SetLocalText(notice!, "请填写标题和问题内容。"); return; }
            // Whether this is a create is saved before the await, because selected is set to the
            // returned id once the write succeeds.
            var creating = selected is null;
            busy = true; send!.IsEnabled = false; title.IsEnabled = false; message.IsEnabled = false; ticketList!.IsEnabled = false; SetLocalText(notice!, "正在发送…"); var ok = false; SetUserText(successNotice!, "");
            try
            {
                var id = await account.WriteTicketAsync(selected, titleText, messageText, writeKey, scope.Session);
                // If the scope changed during the write, ok stays false and no reload follows.
                if (!OperationsCurrent(scope)) return; if (creating)
                {
                    var now = DateTimeOffset.UtcNow;
                    // The local copy has status "open" and one user message with the submitted
                    // text. It stays in the thread view until the server's copy replaces it.
                    localSubmissionFallbacks[id] = new(id, titleText, "open", now, [new("user", messageText, now)]);
                }
                // Selecting the returned id makes the reload show the new or updated thread. On
                // failure none of this runs, so the typed text and the write key are kept for a
                // retry.
                selected = id; message.Text = ""; writeKey = Guid.NewGuid().ToString("D"); ok = true; SetUserText(notice!, ""); SetLocalText(successNotice!, "已发送。");
            }
            catch (Exception ex) { if (OperationsCurrent(scope)) SetLocalTemplateParts(notice!, "{error} 可保留原内容重试。", new Dictionary<string, string> { ["error"] = AccountError(ex) }, new Dictionary<string, string>()); }
            finally { CheckOperationsPageEnd(scope); busy = false; send.IsEnabled = true; title.IsEnabled = true; message.IsEnabled = true; ticketList!.IsEnabled = true; }
            // The reload runs after the finally block has cleared busy; otherwise LoadSupportAsync
            // would see busy and return without fetching. preserveSuccess keeps the "sent" notice
            // visible through the reload.
            if (ok && OperationsCurrent(scope)) await LoadSupportAsync(preserveSuccess: true);
        }
        // Below 900 pixels wide, the grid has one column and two equal star rows, and the ticket
        // panel moves to row 1. When wider, the ticket panel takes a fixed 380-pixel second
        // column.
        void Layout() { bool narrow = root!.ActualWidth < 900; split!.ColumnDefinitions.Clear(); split.RowDefinitions.Clear(); split.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); if (!narrow) split.ColumnDefinitions.Add(new() { Width = new(380) }); split.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); if (narrow) split.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); Grid.SetColumn(right!, narrow ? 0 : 1); Grid.SetRow(right!, narrow ? 1 : 0); }
        try
        {
        root = new Grid { RowSpacing = 12, ColumnSpacing = 16, Padding = new(24), Background = Brush("PriralorBackground") };
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        split = new() { ColumnSpacing = 16 }; search = new(); search.TextChanged += (_, _) => RefreshQuestions(); search.PlaceholderText = L("搜索常见问题");
        questions = new(); var questionsScroll = new ScrollViewer { Content = questions, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var leftCard = Card(new StackPanel { Spacing = 12, Children = { LocalText("常见问题", 18, "PriralorInk"), search, questionsScroll } }, 18);
        right = new() { CornerRadius = new(18), Background = Brush("PriralorBackground"), BorderThickness = new(1), BorderBrush = Brush("PriralorBorder"), Padding = new(18) };
        // Editing the title or message while not busy issues a new write key, so a changed draft
        // is sent under a different key from a failed earlier attempt.
        title = new TextBox(); title.TextChanged += (_, _) => { if (!busy) writeKey = Guid.NewGuid().ToString("D"); }; title.PlaceholderText = L("标题");
        message = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140 }; message.TextChanged += (_, _) => { if (!busy) writeKey = Guid.NewGuid().ToString("D"); }; message.PlaceholderText = L("描述问题");
        heading = Text("提交客服工单", 18, "PriralorInk"); heading.FontWeight = FontWeights.SemiBold; stateLabel = LocalText("发送后由客服处理，回复状态以后台更新为准。", 13, "PriralorSecondary");
        notice = Text("", 13, "PriralorSecondary"); successNotice = Text("", 13, "PriralorInk");
        ticketList = new();
        thread = new();
        var threadScroll = new ScrollViewer { Content = thread, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        send = new Button(); SetLocalContent(send, "提交工单", null, null); send.HorizontalAlignment = HorizontalAlignment.Stretch; send.Click += async (_, _) => await SubmitAsync();
        var rightStack = new StackPanel { Spacing = 12 };
        rightStack.Children.Add(LocalText("我的工单", 18, "PriralorInk"));
        rightStack.Children.Add(ticketList);
        rightStack.Children.Add(LocalBusinessButton("刷新工单与回复", () => _ = LoadSupportAsync(), false));
        rightStack.Children.Add(heading); rightStack.Children.Add(stateLabel);
        rightStack.Children.Add(title); rightStack.Children.Add(message);
        rightStack.Children.Add(send); rightStack.Children.Add(notice); rightStack.Children.Add(successNotice); rightStack.Children.Add(threadScroll);
        right.Child = rightStack;
        split.Children.Add(leftCard); split.Children.Add(right); Grid.SetRow(split, 0); root.Children.Add(split);
        root.SizeChanged += (_, _) => Layout(); root.Loaded += async (_, _) => { Layout(); RenderTicket(); await LoadSupportAsync(); };
        // The first load starts without being awaited, so the page returns at once and the lists
        // fill in as the data arrives.
        Layout(); RenderTicket(); _ = LoadSupportAsync();
        }
        catch (Exception) { if (OperationsCurrent(scope) && notice is not null) SetLocalText(notice, "操作与支持未能完整加载。"); }
        finally { CheckOperationsPageEnd(scope); }
        // PageHost does not scroll: the page scrolls as a whole, so the ticket form stays reachable.
        return root is null ? new Grid() : new ScrollViewer { Content = root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }
}
