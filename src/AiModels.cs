/*
 * Holds data for an AI chat panel: AiInfo bundles an enabled flag, a limit, a used amount and the
 * model list, while AiMsg is one chat message whose Role string drives computed alignment and
 * visibility properties for UI binding. Only Content raises change notifications, so the other
 * properties are meant to be set before the message is shown.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ZalvaRel;

public record AiInfo(bool Enabled, long Limit, long Used, List<AiModel> Models);

public class AiMsg : INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Role { get; set; } = "";       // user | assistant | tip
    private string _content = "";
    /// <summary>
    /// Also signals TextVis because it is computed from _content, e.g. going from "" to "Hi" flips
    /// TextVis from Collapsed to Visible; without the second event that bound element would keep
    /// its old visibility.
    /// </summary>
    public string Content { get => _content; set { _content = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextVis))); } }
    public string AttType { get; set; } = "";    // image | file（用户消息的附件）
    public string AttName { get; set; } = "";    // 附件原始名（含扩展名）
    public string? LocalPath { get; set; }       // 本地预览：刚发送/选图时设置

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Roles compare exactly, so an unknown role leaves all three flags false: every role panel is
    /// Collapsed and Align falls back to Left.
    /// </summary>
    public bool IsUser => Role == "user";
    public bool IsAssistant => Role == "assistant";
    public bool IsTip => Role == "tip";
    public HorizontalAlignment Align => IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public Visibility UserVis => IsUser ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AsstVis => IsAssistant ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TipVis => IsTip ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AttVis => AttName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Any AttType other than "image", including "", gets the paperclip prefix.
    /// </summary>
    public string AttText => (AttType == "image" ? "🖼 " : "📎 ") + AttName;
    public Visibility TextVis => _content.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
