/*
 * Hosts the main navigation. The selected tab's page goes into Body. The chat page is a single
 * instance kept across tab switches, and it is attached only while the shell is loaded. A meeting
 * page is laid into MeetingHost above the body until it exits. Requests from AppState and from the
 * chat page are routed into OpenConv and OpenMeeting.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZalvaRel.Pages;

/// <summary>主界面外壳：左侧导航切换各页，消息页常驻以接收轮询，会议盖在最上层。</summary>
public sealed partial class ShellPage : Page
{
    private readonly ChatPage _chat = new();
    private string? _chatConv;   // the conversation the chat page keeps open while another tab shows

    public ShellPage()
    {
        InitializeComponent();
        _chat.UnreadChanged += n =>
        {
            ChatBadge.Value = n;
            ChatBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        _chat.JoinMeeting += OpenMeeting;
        // A new shell is made on every login and project switch, so the static events are dropped on unload.
        Loaded += async (_, _) =>
        {
            AppState.ConvRequested += OpenConv;
            AppState.MeetingRequested += OpenMeeting;
            _chat.Attach();
            await _chat.ReloadAsync();
        };
        Unloaded += (_, _) =>
        {
            AppState.ConvRequested -= OpenConv;
            AppState.MeetingRequested -= OpenMeeting;
            _chat.Detach();
        };
        if (AppState.PendingConv is string key) OpenConv(key);
        else Nav.SelectedItem = HomeItem;
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // ActiveConv holds a value only while the chat tab shows. The open conversation is saved
        // here when the tab is left and put back when the chat tab returns.
        if (Body.Content is ChatPage) _chatConv = AppState.ActiveConv;
        Body.Content = (args.SelectedItem as NavigationViewItem)?.Tag switch
        {
            "project" => new ProjectPage(),
            "chat" => _chat,
            "ai" => new AiPage(),
            "mine" => new MinePage(),
            _ => new HomePage(),
        };
        AppState.ActiveConv = Body.Content is ChatPage ? _chatConv : null;
    }

    private void OpenConv(string key)
    {
        // This is cleared first so that a later shell, made on the next login or project switch,
        // does not open the same conversation again. Selecting the chat item swaps Body to the
        // chat page before the key is opened.
        AppState.PendingConv = null;
        Nav.SelectedItem = ChatItem;
        _chat.OpenByKey(key);
    }

    private void OpenMeeting(int id)
    {
        var page = new MeetingPage(id);
        page.Exited += () =>
        {
            MeetingHost.Content = null;
            _ = _chat.ReloadAsync();
        };
        MeetingHost.Content = page;
    }
}
