/*
 * Shows an image or a video from a URL inside a modal dialog attached to the given XamlRoot, and
 * returns only after the user closes it. Images scale uniformly within 960×620. Video gets
 * transport controls and starts playing on its own, and its playback is stopped once the dialog
 * closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Threading.Tasks;
using Windows.Media.Core;

namespace ZalvaRel.Pages;

/// <summary>应用内媒体预览。</summary>
public static class MediaPreview
{
    public static async Task Show(XamlRoot root, string url, bool isImage)
    {
        FrameworkElement content;
        if (isImage)
        {
            content = new Image { Source = new BitmapImage(new Uri(url)), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MaxHeight = 620, MaxWidth = 960 };
        }
        else
        {
            var mp = new MediaPlayerElement { AreTransportControlsEnabled = true, AutoPlay = true, MaxHeight = 620, MaxWidth = 960, Width = 900, Height = 540 };
            mp.Source = MediaSource.CreateFromUri(new Uri(url));
            content = mp;
            _ = mp.MediaPlayer;
        }

        var dlg = new ContentDialog { XamlRoot = root, Content = content, CloseButtonText = "关闭" };
        // The result is discarded because the dialog has only a close button, so any dismissal
        // simply resumes the method.
        _ = await dlg.ShowAsync();

        // Only the video branch needs cleanup: pausing and clearing the source after the dialog
        // closes keeps playback from running on unseen.
        if (content is MediaPlayerElement player)
        {
            player.MediaPlayer?.Pause();
            player.Source = null;
        }
    }
}
