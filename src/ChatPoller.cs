using Windows.Storage.Streams;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace ZalvaRel;

/// Long-polls for new messages across all conversations. Failures back off
/// with no retry cap — a transient network blip shouldn't end the loop.
public static class ChatPoller
{
    private static CancellationTokenSource? _cts;
    private static readonly object _gate = new();
    public static event Action<List<Msg>>? Messages;

    public static void Start()
    {
        // Idempotent: a second call shouldn't start a duplicate loop.
        if (Api.Token.Length == 0 || _cts != null) return;
        _cts = new();
        var ct = _cts.Token;
        var dq = AppState.Window!.DispatcherQueue;
        _ = Task.Run(async () =>
        {
            var failures = 0;
            while (!ct.IsCancellationRequested)
            {
                if (Api.Token.Length == 0) return; // logged out mid-poll
                try
                {
                    // After login, Settings.ChatSince=0: poll without waiting to pick up the
                    // current cursor, then long-poll from there.
                    var (msgs, latest) = await Api.Poll(Settings.ChatSince, Settings.ChatSince == 0 ? 0 : 20, ct);
                    // Advance the cursor only after a successful poll, so a failed request retries
                    // from the same point. Under the gate a Stop that came first wins: the answer
                    // belongs to the session it ended.
                    lock (_gate) { if (ct.IsCancellationRequested) break; Settings.ChatSince = latest; }
                    failures = 0;
                    if (msgs.Count > 0)
                    {
                        // Handlers and toasts touch UI state, so they run on the window's
                        // dispatcher, not the polling thread.
                        // Stop also runs there, so one that came first drops these.
                        dq.TryEnqueue(() => { if (ct.IsCancellationRequested) return; Messages?.Invoke(msgs); Notify(msgs); });
                    }
                }
                catch (AuthException) { break; }
                catch (OperationCanceledException) { break; }
                catch
                {
                    failures++;
                    // Back-off grows 3s per consecutive failure, capped at 30s: 3s, 6s, 9s,
                    // reaching 30s on the tenth failure.
                    try { await Task.Delay(Math.Min(30_000, 3000 * failures), ct); } catch { break; }
                }
            }
        });
    }

    /// Stop and reset cursor. Next Start picks up "from now" again, so a
    /// previous user's messages don't leak into the new session.
    public static void Stop()
    {
        // Reset and cancel under the gate, so an in-flight poll that completes afterwards sees the
        // cancellation and writes no cursor back.
        lock (_gate)
        {
            Settings.ChatSince = 0;
            _cts?.Cancel();
            _cts = null;
        }
    }

    /// Windows toast for messages that won't be visible (window hidden, or in
    /// a different conversation). Coalesced per conversation so a burst of
    /// arrivals shows as one toast.
    private static void Notify(List<Msg> msgs)
    {
        foreach (var g in msgs.GroupBy(m => m.Conv))
        {
            // Skip only if the window is foreground AND this conv is the one being shown.
            if (AppState.Visible && AppState.ActiveConv == g.Key) continue;
            var last = g.Last();
            // Conversation keys starting with "g" are treated as project group chats and titled by
            // project name.
            var group = g.Key.StartsWith("g");
            var title = group ? last.ProjectName + " 项目群" : last.FromName;
            var meeting = g.LastOrDefault(m => m.Type == "meeting");
            var body = meeting != null
                ? meeting.FromName + " 发起了会议：" + meeting.MeetingTitle
                : (group ? last.FromName + ": " : "") + last.Preview;
            // Count prefix only for plain messages; a meeting invite body names the meeting
            // instead.
            if (g.Count() > 1 && meeting == null) body = $"[{g.Count()}条] " + body;
            try
            {
                var t = new AppNotificationBuilder().AddText(title).AddText(body)
                    .AddArgument("conv", g.Key)
                    .AddArgument("project", last.ProjectId.ToString())
                    .AddArgument("meeting", (meeting?.MeetingId ?? 0).ToString())
                    .BuildNotification();
                AppNotificationManager.Default.Show(t);
            }
            catch { }
        }
    }
}
