/*
 * Shared constants, formatters and data shapes that the UI binds to: category keys with display
 * names, size, token and time formatting, the signed-in user with per-category permission levels,
 * file entries, chat messages and conversation sidebar rows. The display properties on FileItem
 * and ConvItem work out text, visibility and image sources on every read, and build image URLs
 * through Api. Msg parses its Content as JSON on each access to read meeting card fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace ZalvaRel;

// ------------------------------------------------- 常量 ------------------------------------------------

public static class Cats
{
    public static readonly (string k, string n)[] All =
    {
        ("apk", "安装包"), ("source", "项目源码"), ("plan", "策划"), ("art", "美术资源"), ("audio", "音频资源")
    };
    /// <summary>
    /// FirstOrDefault returns a default tuple with a null name when no key matches, so ?? falls
    /// back to the raw key; for example, Name("doc") returns "doc".
    /// </summary>
    public static string Name(string k) => All.FirstOrDefault(c => c.k == k).n ?? k;
}

public static class Fmt
{
    public static string Size(long b)
    {
        // Divides by 1024 at most four times, so TB is the largest unit; 1536 traces to 1.5 KB.
        double n = b; string[] u = { "B", "KB", "MB", "GB", "TB" }; int i = 0;
        while (n >= 1024 && i < 4) { n /= 1024; i++; }
        // Values under 1024 skip the decimal and print the exact count, such as "800 B".
        return i == 0 ? $"{b} B" : $"{n:0.0} {u[i]}";
    }
    /// <summary>
    /// Uses decimal thresholds, not 1024: 1500 becomes "1.5K" and 2500000 becomes "2.5M".
    /// </summary>
    public static string Tokens(long n) => n < 1000 ? n.ToString() : n < 1000000 ? $"{n / 1000.0:0.0}K" : $"{n / 1000000.0:0.0}M";
    public static string ShortTime(string t)
    {
        // Strings shorter than 16 characters come back unchanged, which also guards the Substring
        // calls below.
        if (t.Length < 16) return t;
        // Expects a "yyyy-MM-dd HH:mm…" layout: when the date is today it keeps only HH:mm (offset
        // 11), otherwise it keeps "MM-dd HH:mm" (offset 5, length 11).
        return t.StartsWith(DateTime.Now.ToString("yyyy-MM-dd")) ? t.Substring(11, 5) : t.Substring(5, 11);
    }
    public static string SafeName(string n)
    {
        // Replaces every character the OS forbids in file names with an underscore.
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n;
    }
    public static readonly HashSet<string> ImgExt = new() { "jpg", "jpeg", "png", "gif", "webp", "bmp" };
    public static readonly HashSet<string> VidExt = new() { "mp4", "mkv", "webm", "3gp", "mov" };
}

// ------------------------------------------------- 用户 ------------------------------------------------

public record User(int Id, string Username, string Name, string Studio, string Position,
                   string Phone, string AvatarVer, List<Project> Projects,
                   Dictionary<string, int> Perms, bool CanMeeting)
{
    /// <summary>
    /// Falls back to Username when Name is null, empty or whitespace.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name) ? Name : Username;
    /// <summary>
    /// A category missing from Perms counts as permission level 0.
    /// </summary>
    public int Perm(string cat) => Perms.TryGetValue(cat, out var v) ? v : 0;
}

public class FileItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Ext { get; set; } = "";
    public long Size { get; set; }
    public string Uploader { get; set; } = "";
    public string Date { get; set; } = "";
    public string Version { get; set; } = "";
    public string Intro { get; set; } = "";
    public int UploaderId { get; set; }
    public bool HasIcon { get; set; }
    public bool IsApk { get; set; }
    /// <summary>
    /// Strips only the last extension, so "a.b.zip" gives "a.b"; a name with no dot is kept whole.
    /// </summary>
    public string Title => Name.Contains('.') ? Name.Substring(0, Name.LastIndexOf('.')) : Name;
    /// <summary>
    /// An empty Ext shows a placeholder label instead of an empty type.
    /// </summary>
    public string Line => $"{(Ext.Length == 0 ? "未知" : Ext.ToUpperInvariant())} · {Uploader} · {Date}";
    public string VersionLine => "版本 " + Version;
    public string ApkLine => Fmt.Size(Size) + (string.IsNullOrWhiteSpace(Intro) ? "" : " · " + Intro);
    public Visibility ApkVis => IsApk ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FileVis => IsApk ? Visibility.Collapsed : Visibility.Visible;
    public Visibility NoIconVis => HasIcon ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Creates a new BitmapImage each time it is read.
    /// </summary>
    public ImageSource? IconSrc => HasIcon ? new BitmapImage(new Uri(Api.IconUrl(Id))) : null;
}

// ------------------------------------------------- 消息 ------------------------------------------------

public record Msg(int Id, string Conv, int FromId, string FromName, string FromPos,
                  string FromAv, string Type, string Content, string FName, long Size,
                  int Duration, string Time, int ProjectId, string ProjectName)
{
    /// <summary>
    /// Media and meeting types get a fixed label; any other type shows Content cut to its first 60
    /// characters.
    /// </summary>
    public string Preview => Type switch
    {
        "image" => "[图片]", "voice" => "[语音]", "video" => "[视频]", "file" => "[文件]",
        "meeting" => "[会议] " + MeetingTitle,
        _ => Content.Length > 60 ? Content.Substring(0, 60) : Content
    };

    /// 会议消息的 content 是一份 JSON 卡片：{ id, title, ... }
    public int MeetingId    { get { try { return J.I(JsonNode.Parse(Content), "id"); } catch { return 0; } } }
    /// <summary>
    /// Like MeetingId, this parses Content again on every read and returns an empty string when the
    /// JSON is invalid.
    /// </summary>
    public string MeetingTitle { get { try { return J.S(JsonNode.Parse(Content), "title"); } catch { return ""; } } }
}

/// 会话侧栏条目
public class ConvItem
{
    public string Key { get; set; } = "";          // u5 / g3
    public string Title { get; set; } = "";
    public string Sub { get; set; } = "";
    public string Av { get; set; } = "";           // 对方头像版本，空串表示无头像
    public int UserId { get; set; }
    public string Preview { get; set; } = "";
    public string Time { get; set; } = "";
    public int Unread { get; set; }
    /// <summary>
    /// Any key that begins with "g" counts as a group conversation.
    /// </summary>
    public bool IsGroup => Key.StartsWith("g");
    public string TimeShort => Fmt.ShortTime(Time);
    /// <summary>
    /// Counts above 99 are capped to "99+" for the badge.
    /// </summary>
    public string UnreadText => Unread > 99 ? "99+" : Unread.ToString();
    public Visibility UnreadVis => Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string Initial => !string.IsNullOrEmpty(Title) ? Title.Substring(0, 1) : "群";
    /// <summary>
    /// Groups, and users whose Av is empty, get no image; the Av version is part of the URL.
    /// </summary>
    public ImageSource? AvatarSrc => IsGroup || Av.Length <= 0 ? null : new BitmapImage(new Uri(Api.AvatarUrlOf(UserId, Av)));
    /// <summary>
    /// Reads AvatarSrc, which builds a fresh BitmapImage just to test it for null.
    /// </summary>
    public Visibility InitialVis => AvatarSrc == null ? Visibility.Visible : Visibility.Collapsed;
}


// ------------------------------------------------- AI ------------------------------------------------

public record AiModel(int Id, string Name, bool Vision) { public override string ToString() => Name + (Vision ? "（支持图片）" : ""); }
