/*
 * Support-page helpers: one shows an FAQ article in a dialog that holds the operationsDialog slot,
 * one filters FAQ entries by text, and one selects a ticket, clearing the draft and issuing a new
 * write key.
 */
using System;
using System.Threading.Tasks;
using Gartevan.Domain.Entities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gartevan;
public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
{
    async Task ShowFaqArticleAsync(OperationsContent faq, bool busy, OperationsScope scope)
    {
        // Does nothing if any other dialog or a busy state is active, or if the scope is no longer
        // current.
        if (busy || !OperationsCurrent(scope) || operationsDialog != null || promotionDialogOpen || trialDialogOpen || checkoutDialogOpen) return;
        var panel = new StackPanel { Spacing = 16 };
        var body = Text(faq.Body, 14, "BydInk");
        body.IsTextSelectionEnabled = true;
        panel.Children.Add(body);
        if (!string.IsNullOrWhiteSpace(faq.ImageUrl))
        {
            var image = new Image { MaxHeight = 220, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            HttpsImageLoader.TryAttach(image, faq.ImageUrl);
            panel.Children.Add(image);
        }
        ContentDialog dialog = new()
        {
            XamlRoot = Root.XamlRoot, Title = faq.Title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 400,
                                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
            CloseButtonText = "关闭", CornerRadius = new CornerRadius(28)
        };
        SetLocalDialogClose(dialog, "关闭"); operationsDialog = dialog;
        // Frees the slot only if no other dialog has taken it meanwhile.
        try { await ShowAccountDialogAsync(dialog); } finally { if (operationsDialog == dialog) operationsDialog = null; }
    }

    static bool FaqMatches(OperationsContent x, string query)
    {
        // An empty query matches every entry, and matching is ordinal and case-insensitive.
        return query.Length == 0 || x.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Body.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    static void SelectTicket(SupportTicket ticket, bool busy, ref string? selected, TextBox message, ref string writeKey, Action RedrawSupport)
    {
        if (busy) return;
        selected = ticket.Id;
        message.Text = "";
        // Each selection, even of the same ticket, gets a fresh GUID write key.
        writeKey = Guid.NewGuid().ToString("D");
        RedrawSupport();
    }
}
