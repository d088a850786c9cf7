/*
 * Runs a chat page on top of a shared AiStore. On load, the page subscribes to the store's message
 * collection and its Changed and Tick events, awaits AiStore.Ensure for the current user, and then
 * refreshes. On unload it detaches the same handlers, so the shared store stops calling into a
 * page that is gone. UpdateUi rebuilds every control from store state plus two page fields, the
 * pending attachment and the preparing flag. Attach_Click converts a picked file into _att, and
 * Send_Click hands text and attachment to AiStore.Send, which can hand them back on failure.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace ZalvaRel.Pages;

public sealed partial class AiPage : Page
{
    /// <summary>
    /// Holds the attachment that is picked but not yet sent. Send_Click clears it before calling
    /// the store, and the failure callback restores it only if no other attachment was picked in
    /// the meantime.
    /// </summary>
    private AiPending? _att;
    /// <summary>
    /// Attach_Click sets this around the conversion and resets it in finally, so attach and send
    /// stay disabled until the work ends, even if it throws or the image is rejected.
    /// </summary>
    private bool _preparing;   // 图片 / 文件正在转换或上传中

    public System.Collections.ObjectModel.ObservableCollection<AiMsg> Msgs => AiStore.Msgs;

    private void OnCollection(object? s, NotifyCollectionChangedEventArgs e)
    {
        ScrollBottom();
        UpdateUi();
    }

    public AiPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            AiStore.Msgs.CollectionChanged += OnCollection;
            AiStore.Changed += UpdateUi;
            AiStore.Tick += ScrollBottom;
            // Ensure reports messages through this callback, and null or empty ones are ignored,
            // so only real text becomes a toast.
            await AiStore.Ensure(AppState.User.Id, m => { if (!string.IsNullOrEmpty(m)) AppState.Toast(m); });
            UpdateUi();
            ScrollBottom();
        };
        Unloaded += (_, _) =>
        {
            AiStore.Msgs.CollectionChanged -= OnCollection;
            AiStore.Changed -= UpdateUi;
            AiStore.Tick -= ScrollBottom;
        };
    }

    private void ScrollBottom()
    {
        // Items[^1] is the last item, and the count check avoids indexing an empty list.
        if (List.Items.Count > 0) List.ScrollIntoView(List.Items[^1]);
    }

    private void UpdateUi()
    {
        var info = AiStore.Info;
        var uid = AppState.User.Id;

        // Shows nothing before info arrives and a disabled notice when the account is not enabled.
        // When Limit is positive it shows used against the limit, and when Limit is 0 it shows
        // only the amount used.
        QuotaText.Text = info == null ? "" :
            !info.Enabled ? "未开通" :
            info.Limit > 0 ? $"今日已用 {Fmt.Tokens(info.Used)} / {Fmt.Tokens(info.Limit)}"
                           : $"今日已用 {Fmt.Tokens(info.Used)}";

        // The menu is rebuilt on every call, so the check marks follow the current ModelId and the
        // items are disabled while a reply is streaming.
        ModelMenu.Items.Clear();
        if (info != null && info.Models.Count > 0)
        {
            ModelBtn.Visibility = Visibility.Visible;
            ModelBtn.Content = info.Models.FirstOrDefault(m => m.Id == AiStore.ModelId)?.Name ?? "选择模型";
            foreach (var m in info.Models)
            {
                var it = new Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem
                {
                    Text = m.ToString(), GroupName = "ai_model",
                    IsChecked = m.Id == AiStore.ModelId, IsEnabled = !AiStore.Streaming
                };
                // Copying the id into a local gives each click handler its own model id.
                var id = m.Id;
                it.Click += (_, _) => AiStore.SelectModel(uid, id);
                ModelMenu.Items.Add(it);
            }
        }
        else ModelBtn.Visibility = Visibility.Collapsed;

        LoadRing.IsActive = AiStore.Loading;

        // 空状态
        if (info != null && !info.Enabled)
        {
            EmptyText.Text = "你的账号暂未开通 AI 功能\n请联系管理员在后台开通";
            EmptyText.Visibility = Visibility.Visible;
        }
        else if (info != null && info.Models.Count == 0)
        {
            EmptyText.Text = "管理员还没有配置可用的 AI 模型";
            EmptyText.Visibility = Visibility.Visible;
        }
        else if (AiStore.Loaded && AiStore.Msgs.Count == 0)
        {
            EmptyText.Text = "有什么可以帮你的？\n可以发送文字、图片或文件";
            EmptyText.Visibility = Visibility.Visible;
        }
        else EmptyText.Visibility = Visibility.Collapsed;

        MoreBtn.Visibility = AiStore.HasMore ? Visibility.Visible : Visibility.Collapsed;

        // Typing stays possible while a reply streams, but attaching does not. The send button
        // stays enabled because it turns into a stop button.
        var canInput = info != null && info.Enabled && !AiStore.Streaming;
        Input.IsEnabled = info != null && info.Enabled;
        AttachBtn.IsEnabled = canInput && !_preparing;
        SendBtn.Content = AiStore.Streaming ? "停止" : "发送";
        SendBtn.IsEnabled = info != null && info.Enabled && !_preparing;

        // 附件条：已选 or 上传中
        AttBar.Visibility = _att != null || AiStore.UpProg != null ? Visibility.Visible : Visibility.Collapsed;
        AttText.Text = _att == null ? (AiStore.UpProg != null ? "正在上传…" : "")
                                    : (_att.IsImage ? "🖼 " : "📎 ") + _att.Name;
        AttClear.Visibility = AiStore.Streaming ? Visibility.Collapsed : Visibility.Visible;
        // UpProg is a fraction, so 0.4 shows as 40 on the ring.
        if (AiStore.UpProg is double pct)
        {
            UpRing.Visibility = Visibility.Visible;
            UpRing.IsIndeterminate = false;
            UpRing.Value = pct * 100;
        }
        else UpRing.Visibility = Visibility.Collapsed;
    }

    // --- 事件 ---

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // A new chat is refused mid-stream, and otherwise the pending attachment is dropped along
        // with the old chat.
        if (AiStore.Streaming) return;
        AiStore.NewChat();
        _att = null;
        UpdateUi();
    }

    private async void More_Click(object sender, RoutedEventArgs e)
    {
        try { await AiStore.LoadMore(); }
        catch (Exception ex) { AppState.Toast(ex.Message); }
    }

    private void AttClear_Click(object sender, RoutedEventArgs e)
    {
        _att = null;
        UpdateUi();
    }

    private async void Attach_Click(object sender, RoutedEventArgs e)
    {
        var f = await Pick.File(); if (f == null) return;
        _preparing = true; UpdateUi();
        try
        {
            // Takes the extension without its dot and in lower case, so "Photo.PNG" gives "png".
            var ext = System.IO.Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();
            if (Fmt.ImgExt.Contains(ext))
            {
                // 只有当前选中的模型支持视觉才允许发图
                var curModel = AiStore.Info?.Models.FirstOrDefault(m => m.Id == AiStore.ModelId);
                // If the selected model is not in the list, the image is allowed.
                if (curModel != null && !curModel.Vision)
                {
                    AppState.Toast("当前模型不支持图片，请在右上角切换支持图片的模型");
                    // Returning here still runs finally, which resets _preparing.
                    return;
                }
                var path = await AiStore.PrepareImage(f);
                _att = new AiPending(path, f.Name, true);
            }
            else
            {
                var (path, name) = await Pick.ToCache(f);
                _att = new AiPending(path, name, false);
            }
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "读取文件失败" : ex.Message); }
        finally
        {
            _preparing = false; UpdateUi();
        }
    }

    private void Input_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Shift+Enter 换行
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down))
            return;
        // Marking the key handled keeps a plain Enter from inserting a newline.
        e.Handled = true;
        Send_Click(sender, e);
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // While a reply streams, the same button stops it instead of sending.
        if (AiStore.Streaming) { AiStore.Stop(); return; }

        var text = Input.Text.Trim();
        // Nothing is sent when the trimmed text is empty and no attachment is pending.
        if (text.Length == 0 && _att == null) return;
        // Clearing the field and the attachment before Send keeps a second press from sending them
        // again.
        var att = _att;
        _att = null;
        Input.Text = "";
        AiStore.Send(text, att,
            (t, a) =>
            {
                // 发送失败时把内容放回输入框，避免白白丢掉
                if (Input.Text.Length == 0) Input.Text = t;
                // Content is restored only where the user has not already typed or attached
                // something new.
                if (_att == null) _att = a;
                UpdateUi();
            });
        UpdateUi();
    }
}
