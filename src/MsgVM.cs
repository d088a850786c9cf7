/*
 * Wraps a Msg for display, deciding once in the constructor whether the current user sent it and
 * deriving alignment, header text, colours and the visible content block from that flag and the
 * message Type. Each Type maps to one block; an unrecognised type leaves all four Collapsed.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ZalvaRel;

public class MsgVM
{
    public Msg M { get; }
    public bool Mine { get; }
    public MsgVM(Msg m, int myId) { M = m; Mine = m.FromId == myId; }

    public HorizontalAlignment Align => Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    /// <summary>
    /// Own messages show only the time; others show name, optional position and time, e.g. "Li · PM
    /// · 10:30", or "Li · 10:30" when FromPos is blank.
    /// </summary>
    public string Header => Mine ? Fmt.ShortTime(M.Time) : M.FromName + (string.IsNullOrWhiteSpace(M.FromPos) ? "" : " · " + M.FromPos) + " · " + Fmt.ShortTime(M.Time);
    /// <summary>
    /// Looks up the application resource on every read rather than caching it.
    /// </summary>
    public Brush Bubble => (Brush)Application.Current.Resources[Mine ? "SkyDeepBrush" : "GlassBrush"];
    public Brush Fg => Mine ? new SolidColorBrush(Colors.White) : (Brush)Application.Current.Resources["InkBrush"];

    public Visibility TextVis => M.Type == "text" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ImageVis => M.Type == "image" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Voice and video share the file block; FileLabel supplies the differing text.
    /// </summary>
    public Visibility FileVis => (M.Type == "file" || M.Type == "voice" || M.Type == "video") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MeetingVis => M.Type == "meeting" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Builds a new BitmapImage on every read, decoded at 480 pixels wide to limit memory.
    /// </summary>
    public ImageSource? ImageSrc => M.Type == "image"
        ? new BitmapImage(new System.Uri(Api.ChatFileUrl(M.Id))) { DecodePixelWidth = 480 }
        : null;

    /// <summary>
    /// Any type not voice or video, including plain files, uses the paperclip label.
    /// </summary>
    public string FileLabel => M.Type switch
    {
        "voice" => $"🎤 语音 {M.Duration}″（点击播放）",
        "video" => $"🎬 {M.FName}（{Fmt.Size(M.Size)}）",
        _ => $"📎 {M.FName}（{Fmt.Size(M.Size)}）",
    };
    public string MeetingText => "📹 " + M.FromName + " 发起了会议：" + M.MeetingTitle;
}
