/*
 * Shows a modal yes/no dialog on the main window and reports whether the primary button was
 * chosen.
 */
using Microsoft.UI.Xaml.Controls;

namespace ZalvaRel;

/// Yes/no confirm. Cancel is the default button.
public static class Dlg
{
    public static async Task<bool> Confirm(string title, string msg, string ok = "确定", bool danger = false)
    {
        var d = new ContentDialog
        {
            XamlRoot = AppState.Window!.Content.XamlRoot,
            Title = title, Content = msg, PrimaryButtonText = ok, CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close,
        };
        // Cancel, Escape or any other non-primary result returns false.
        return await d.ShowAsync() == ContentDialogResult.Primary;
    }
}
