namespace Gartevan;

using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

sealed partial class BrowserView
{
    int browserModalCount;

    internal bool HasOwnedModal => this.browserModalCount > 0 || this.closeDialogOpen || this.shortcutDialogOpen;
    internal long OwnedModalGeneration { get; private set; }
    bool presentationModalOpen;

    /// <summary>
    /// A dialog the window shows over the browser (a promotion) counts as an owned modal while it
    /// is open, and ends picture-in-picture first like the view's own dialogs.
    /// </summary>
    internal void SetPresentationModalOpen(bool open)
    {
        if (open == this.presentationModalOpen)
        {
            return;
        }
        this.presentationModalOpen = open;
        if (open)
        {
            this.OwnedModalGeneration++;
            this.browserModalCount++;
            this.ExitVideoPictureInPicture(true);
        }
        else
        {
            this.browserModalCount--;
        }
    }

    /// <summary>
    /// Every dialog counts as an owned modal while shown. Picture-in-picture ends first so it
    /// cannot float above the dialog.
    /// </summary>
    private async Task<ContentDialogResult> ShowBrowserDialogAsync(ContentDialog dialog)
    {
        this.OwnedModalGeneration++;
        this.browserModalCount++;
        try
        {
            this.ExitVideoPictureInPicture(true);
            return await dialog.ShowAsync();
        }
        finally
        {
            // Decremented in finally so a failed ShowAsync cannot leave the view stuck as modal.
            this.browserModalCount--;
        }
    }
}
