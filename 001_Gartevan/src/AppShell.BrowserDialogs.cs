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
