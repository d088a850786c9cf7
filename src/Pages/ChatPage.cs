/*
 * Lists a project's conversations, shows one conversation's history with paging, and sends text,
 * images and files into it. ReloadAsync rebuilds the conversation list and the active-meeting
 * banner. Picking a list item runs OpenConv, which loads the newest page and marks it read.
 * Messages from ChatPoller reach OnMessages only between Attach and Detach, and each arrival or
 * send ends in a reload so unread counts stay current. History loads recheck _cur after awaiting
 * so that late pages for a conversation the user has left are dropped, and _sending lets only one
 * send run at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Windows.System;

namespace ZalvaRel.Pages;

public sealed partial class ChatPage : Page
{
    /// <summary>
    /// After a successful reload the group conversation is at index 0, followed by the list from
    /// Api.Conversations.
    /// </summary>
    public ObservableCollection<ConvItem> Convs { get; } = new();
    /// <summary>
    /// Oldest message first: index 0 is the paging cursor for More_Click, and the last item is what
    /// gets marked read.
    /// </summary>
    public ObservableCollection<MsgVM> Msgs { get; } = new();
    readonly User _me = AppState.User;
    readonly Project _project = AppState.Project;
    /// <summary>
    /// Set on each reload from Api.MeetingActive; null lets StartMeeting_Click go ahead.
    /// </summary>
    Api.MeetingInfo _active;
    ConvItem _cur;
    bool _hasMore;
    bool _sending;
    /// <summary>
    /// True while ReloadAsync rebuilds Convs, so the selection events raised by Clear and
    /// reselection do not reopen the conversation and refetch its history.
    /// </summary>
    bool _syncSelection;
    string _pendingKey;   // 会话列表尚未加载时，先记下要打开的会话

    /// <summary>
    /// Carries the sum of Unread over all conversations after each successful reload.
    /// </summary>
    public event Action<int> UnreadChanged;
    /// <summary>
    /// Carries a meeting id; the page only raises this and does not join by itself.
    /// </summary>
    public event Action<int> JoinMeeting;

    public ChatPage()
    {
        InitializeComponent();
        // 权限：有会议权限的用户才能发起会议
        StartMeetingBtn.Visibility = _me.CanMeeting ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each Attach adds one subscription, so calls should be paired with Detach or batches get
    /// handled twice.
    /// </summary>
    public void Attach() => ChatPoller.Messages += OnMessages;
    public void Detach() => ChatPoller.Messages -= OnMessages;

    /// <summary>刷新会话列表及进行中的会议。</summary>
    public async Task ReloadAsync()
    {
        // A failed list load is swallowed, but the catch resets _syncSelection so selection events
        // are not blocked for good; the meeting banner below is still refreshed.
        try
        {
            var (group, list) = await Api.Conversations(_project.Id);
            _syncSelection = true;
            Convs.Clear();
            Convs.Add(group);
            foreach (var c in list) Convs.Add(c);
            if (_cur is not null)
            {
                // Matched by Key because Clear replaced every item object; if the conversation is
                // gone, _cur keeps the old object and nothing is selected.
                var same = Convs.FirstOrDefault(x => x.Key == _cur.Key);
                if (same is not null) { _cur = same; ConvList.SelectedItem = same; }
            }
            _syncSelection = false;
            UnreadChanged?.Invoke(Convs.Sum(c => c.Unread));
            // The key is cleared before OpenByKey, which stores it again if it is still missing,
            // so the next reload retries.
            if (_pendingKey is not null) { var k = _pendingKey; _pendingKey = null; OpenByKey(k); }
        }
        catch { _syncSelection = false; }

        // 进行中的会议横条
        try
        {
            var m = await Api.MeetingActive(_project.Id);
            _active = m;
            // On failure the banner keeps whatever state it had.
            MeetingBar.Visibility = m is null ? Visibility.Collapsed : Visibility.Visible;
            if (m is not null) MeetingText.Text = $"📹 会议进行中：{m.Title}（{m.HostName} 发起，{m.Count} 人）";
        }
        catch { }
    }

    public void OpenByKey(string key)
    {
        var target = Convs.FirstOrDefault(x => x.Key == key);
        if (target is null) { _pendingKey = key; return; }  // 会话可能稍后才加载出来
        // _syncSelection is false here, so this fires ConvList_SelectionChanged, which opens the
        // conversation.
        ConvList.SelectedItem = target;
    }

    void ConvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncSelection || ConvList.SelectedItem is not ConvItem c) return;
        _ = OpenConv(c);
    }

    async Task OpenConv(ConvItem c)
    {
        _cur = c;
        AppState.ActiveConv = c.Key;
        Hint.Visibility = Visibility.Collapsed;
        Pane.Visibility = Visibility.Visible;
        ConvTitle.Text = c.IsGroup ? _project.Name + " 项目群" : c.Title;
        ConvSub.Text = c.IsGroup ? "全体成员" : c.Sub;
        // Cleared before the await so the previous conversation's messages never show under the
        // new title.
        Msgs.Clear();
        MoreBtn.Visibility = Visibility.Collapsed;
        try
        {
            var items = await Api.History(c.Key, 0);
            // The user may have picked another conversation while this page loaded.
            if (_cur?.Key != c.Key) return;
            foreach (var m in items) Msgs.Add(new MsgVM(m, _me.Id));
            // A full page of 30 means older messages may exist: exactly 30 shows the button, and
            // if the next page then returns 0 it is hidden.
            _hasMore = items.Count >= 30;
            MoreBtn.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
            ScrollBottom();
            // Runs after rendering because MarkRead takes the last id from Msgs.
            await MarkRead(c);
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "加载失败" : ex.Message); }
    }

    async void More_Click(object sender, RoutedEventArgs e)
    {
        if (_cur is null || Msgs.Count == 0) return;
        try
        {
            // Paging cursor is the id of the oldest loaded message. As in OpenConv, a page that
            // returns after the user switched conversations is dropped.
            var c = _cur;
            var items = await Api.History(c.Key, Msgs[0].M.Id);
            if (_cur?.Key != c.Key) return;
            // Walking the page backwards and inserting each at 0 keeps its order: for page a,b,c,
            // c goes in, then b, then a, giving a,b,c ahead of the old first message.
            for (int i = items.Count - 1; i >= 0; i--) Msgs.Insert(0, new MsgVM(items[i], _me.Id));
            _hasMore = items.Count >= 30;
            MoreBtn.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { AppState.Toast(ex.Message); }
    }

    void ScrollBottom()
    {
        if (Msgs.Count > 0) MsgList.ScrollIntoView(Msgs[Msgs.Count - 1]);
    }

    async Task MarkRead(ConvItem c)
    {
        // Zero for an empty conversation, which has nothing to mark.
        int last = Msgs.LastOrDefault()?.M.Id ?? 0;
        if (last == 0) return;
        try { await Api.ChatRead(c.Key, last); } catch { }
        // The reload refreshes badges and UnreadChanged; its reselection does not reopen the
        // conversation because _syncSelection is set.
        if (c.Unread != 0) await ReloadAsync();
    }

    async void OnMessages(List<Msg> list)
    {
        if (_cur is not null)
        {
            bool added = false;
            // Only the open conversation's messages are appended, skipping ids already present,
            // such as one AddSent has shown.
            foreach (var m in list.Where(x => x.Conv == _cur.Key))
                if (Msgs.All(v => v.M.Id != m.Id)) { Msgs.Add(new MsgVM(m, _me.Id)); added = true; }
            if (added)
            {
                ScrollBottom();
                // The read marker moves only while the app is visible, so messages that arrive
                // while it is hidden stay unread.
                if (AppState.Visible) { var c = _cur; try { await Api.ChatRead(c.Key, Msgs.Last().M.Id); } catch { } }
            }
        }
        // Runs for every batch, including other conversations, to update their unread counts.
        await ReloadAsync();
    }

    // ---- 发送 ----
    void Input_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Shift+Enter falls through so the box inserts a newline; plain Enter is marked handled
        // and sends.
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down)) return;
        e.Handled = true;
        Send_Click(sender, e);
    }

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        string t = Input.Text.Trim();
        if (_cur is null || t.Length == 0 || _sending) return;
        // Cleared before the await; the catch puts the text back if sending fails.
        Input.Text = "";
        _sending = true;
        try { AddSent(await Api.Send(_cur.Key, "text", t, null, "", 0)); }
        catch (Exception ex) { Input.Text = t; AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "发送失败" : ex.Message); }
        _sending = false;
    }

    void AddSent(Msg m)
    {
        // A send can finish after the user has opened another conversation; its message then stays
        // out of this pane.
        if (m.Conv == _cur?.Key && Msgs.All(v => v.M.Id != m.Id)) Msgs.Add(new MsgVM(m, _me.Id));
        ScrollBottom();
        // Not awaited; the reload only refreshes list previews and counts.
        _ = ReloadAsync();
    }

    /// <summary>
    /// The image button forces type "image"; the file button passes null so the type comes from the
    /// extension.
    /// </summary>
    async void Image_Click(object sender, RoutedEventArgs e) =>
        await SendPicked(await Pick.File(".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp"), "image");

    async void FileBtn_Click(object sender, RoutedEventArgs e) => await SendPicked(await Pick.File(), null);

    async Task SendPicked(Windows.Storage.StorageFile f, string forced)
    {
        if (f is null || _cur is null || _sending) return;
        // The file goes to the conversation it was picked in, even if another opens while it copies.
        string conv = _cur.Key;
        string ext = Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();
        // The extension, lower-cased without its dot, is checked against the image set, then the
        // video set, then the fixed audio list, and is otherwise sent as "file".
        string type = forced ?? (Fmt.ImgExt.Contains(ext) ? "image"
                          : Fmt.VidExt.Contains(ext) ? "video"
                          : ext is "mp3" or "m4a" or "aac" or "wav" or "amr" or "ogg" ? "voice" : "file");
        _sending = true;
        SendBar.Visibility = Visibility.Visible;
        SendText.Text = "正在发送：" + f.Name;
        // Spins while the file is copied, then shows real progress during the upload.
        SendRing.IsIndeterminate = true;
        SendPct.Text = "";
        string path = null;
        try
        {
            (path, var fname) = await Pick.ToCache(f);
            SendRing.IsIndeterminate = false;
            // p is a fraction: 0.425 sets the ring to 42.5 and the label to "42". The update is
            // queued on the page's DispatcherQueue because UI elements must be changed on their
            // own thread.
            var m = await Api.Send(conv, type, "", path, fname, 0, p => DispatcherQueue.TryEnqueue(() =>
            {
                SendRing.Value = p * 100; SendPct.Text = $"{(int)(p * 100)}";
            }));
            AddSent(m);
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "发送失败" : ex.Message); }
        // The cache copy from Pick.ToCache is ours to delete once the send is over.
        if (path is not null) File.Delete(path);
        // Reached after both success and failure.
        SendBar.Visibility = Visibility.Collapsed;
        _sending = false;
    }

    // ---- 会议 ----
    void JoinActive_Click(object sender, RoutedEventArgs e) { if (_active is not null) JoinMeeting?.Invoke(_active.Id); }
    void JoinMsg_Click(object sender, RoutedEventArgs e)
    {
        // A meeting id above zero marks a message that refers to a meeting.
        if ((sender as FrameworkElement)?.DataContext is MsgVM mv && mv.M.MeetingId > 0) JoinMeeting?.Invoke(mv.M.MeetingId);
    }

    async void StartMeeting_Click(object sender, RoutedEventArgs e)
    {
        // Checked against the meeting found at the last reload.
        if (_active is not null) { AppState.Toast("已有进行中的会议，请直接加入"); return; }
        var topic = new TextBox { Header = "会议主题（可留空）", MaxLength = 60, PlaceholderText = _me.Display + "的会议", MinWidth = 320 };
        var dlg = new ContentDialog { XamlRoot = XamlRoot, Title = "发起会议", Content = topic, PrimaryButtonText = "发起", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            // An empty topic is sent as empty; the placeholder is only a hint shown in the box.
            int id = await Api.MeetingStart(_project.Id, topic.Text.Trim());
            JoinMeeting?.Invoke(id);
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "发起失败" : ex.Message); }
    }

    // ---- 打开文件（消息中的文件点击下载打开） ----
    async void File_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MsgVM mv) return;
        await OpenMsgFile(mv.M);
    }

    async void Image_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MsgVM mv) return;
        await MediaPreview.Show(XamlRoot, Api.ChatFileUrl(mv.M.Id), true);
    }

    async Task OpenMsgFile(Msg m)
    {
        // Uses the same bar as sending, but does not check or set _sending.
        SendBar.Visibility = Visibility.Visible;
        SendText.Text = "正在下载：" + m.FName;
        SendRing.IsIndeterminate = false; SendRing.Value = 0;
        try
        {
            string path = await Api.DownloadChat(m, p => DispatcherQueue.TryEnqueue(() =>
            {
                SendRing.Value = p * 100; SendPct.Text = $"{(int)(p * 100)}";
            }));
            SendBar.Visibility = Visibility.Collapsed;
            // The extension is passed without its dot.
            await Opener.Open(path, Path.GetExtension(m.FName).TrimStart('.'));
        }
        catch (Exception ex)
        {
            // Hidden here too, so a failed download does not leave the bar on screen.
            SendBar.Visibility = Visibility.Collapsed;
            AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "下载失败" : ex.Message);
        }
    }
}
