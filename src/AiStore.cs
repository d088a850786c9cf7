/*
 * Holds the AI chat state for one user: messages, quota info, the chosen model and flags for
 * loading, paging and streaming, and raises Changed so the UI redraws. Ensure resets everything
 * when the uid changes, then loads info and the newest history page, and LoadMore prepends older
 * pages. Send adds the user message, then streams assistant text. Deltas build up in a buffer that
 * a 70 ms dispatcher timer flushes into the reply, and a finally block clears all stream state.
 * PrepareImage shrinks large images before upload, and ProgressContent uploads a file while
 * reporting progress.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace ZalvaRel;

public static class AiStore
{
    public static readonly ObservableCollection<AiMsg> Msgs = new();
    public static AiInfo Info;
    public static int ModelId;
    public static bool Loaded, Loading, HasMore, Streaming;
    public static double? UpProg;   // 上传进度，null=不显示
    public static event Action Changed;       // UI 刷新
    public static event Action Tick;          // 流式片段（节流）

    /// <summary>
    /// Uid whose state is loaded. It starts at -1, so the first Ensure call always resets and takes
    /// ownership.
    /// </summary>
    private static int _owner = -1;
    private static CancellationTokenSource _cts;
    private static AiMsg _stream;
    private static DispatcherQueueTimer _timer;
    /// <summary>
    /// Holds delta text until Flush appends it to _stream, so UI updates come at most once per
    /// timer tick rather than once per delta.
    /// </summary>
    private static readonly StringBuilder _buf = new();
    /// <summary>
    /// Source of negative ids for local messages (-1, -2, …), each unique. LoadMore skips these by
    /// requiring Id &gt; 0.
    /// </summary>
    private static int _tmp = -1;

    private static void Fire() => Changed?.Invoke();

    public static void Reset()
    {
        _cts?.Cancel();
        _cts = null;
        _owner = -1;
        Msgs.Clear();
        Info = null;
        ModelId = 0;
        Streaming = HasMore = Loading = Loaded = false;
        UpProg = null;
        _stream = null;
        _buf.Clear();
        Fire();
    }

    private static void ApplyInfo(AiInfo i)
    {
        Info = i;
        // If the saved model is no longer offered, fall back to the first model, or to 0 when the
        // list is empty.
        if (i.Models.All(m => m.Id != ModelId))
            ModelId = i.Models.FirstOrDefault()?.Id ?? 0;
    }

    public static async Task Ensure(int uid, Action<string> onError)
    {
        // A different user discards the previous messages, cancels any stream and restores that
        // user's saved model.
        if (_owner != uid) { Reset(); _owner = uid; ModelId = Settings.AiModel(uid); }
        try { ApplyInfo(await Api.AiInfoGet()); }
        catch (Exception e) when (e is not OperationCanceledException) { onError(e.Message); }
        if (!Loaded && !Loading)
        {
            Loading = true; Fire();
            try
            {
                var h = await Api.AiHistory(0);
                Msgs.Clear();
                foreach (var m in h) Msgs.Add(m);
                // Fewer than 30 returned messages means the oldest page has been reached.
                HasMore = h.Count >= 30;   // 从最新往前
                Loaded = true;
            }
            catch (Exception e) { onError(e.Message); }
            Loading = false;
        }
        Fire();
    }

    public static async Task LoadMore()
    {
        // The oldest server-confirmed message is the paging cursor. Unconfirmed local messages
        // have negative ids and are skipped.
        var first = Msgs.FirstOrDefault(m => m.Id > 0);
        if (first == null) return;
        var h = await Api.AiHistory(first.Id);
        // Inserting at index 0 from last to first keeps the returned order: for [a, b], b is
        // inserted and then a, giving a, b, then the older list.
        for (int i = h.Count - 1; i >= 0; i--) Msgs.Insert(0, h[i]);
        HasMore = h.Count >= 30;
        Fire();
    }

    public static void SelectModel(int uid, int id)
    {
        ModelId = id;
        Settings.SetAiModel(uid, id);
        Fire();
    }

    public static async void NewChat()
    {
        // Refused while a reply is streaming. The list is cleared only after the server call
        // succeeds.
        if (Streaming) return;
        try { await Api.AiNew(); Msgs.Clear(); HasMore = false; Fire(); }
        catch (Exception e) { AppState.Toast(string.IsNullOrEmpty(e.Message) ? "操作失败" : e.Message); }
    }

    public static void Stop() => _cts?.Cancel();

    private static AiMsg Tip(string t) => new() { Id = _tmp--, Role = "tip", Content = t };

    private static void Flush()
    {
        // Called by the timer, by the done event and on every exit path. It does nothing when no
        // stream is open or nothing is buffered.
        if (_stream != null && _buf.Length > 0)
        {
            _stream.Content += _buf.ToString();
            _buf.Clear();
            Tick?.Invoke();
        }
    }

    // 发送；onRestore 回退输入框（未扣费的失败/拒绝）
    public static async void Send(string text, AiPending att, Action<string, AiPending> onRestore)
    {
        if (Streaming) return;
        var dq = AppState.Window.DispatcherQueue;
        var user = new AiMsg
        {
            Id = _tmp--, Role = "user", Content = text,
            AttType = att == null ? "" : (att.IsImage ? "image" : "file"),
            AttName = att?.Name ?? "", LocalPath = att?.Path
        };
        Msgs.Add(user);
        _stream = new AiMsg { Id = _tmp--, Role = "assistant", Content = "" };
        Streaming = true;
        // Upload progress is shown only when there is an attachment, starting at 0.
        UpProg = att != null ? 0 : null;
        _buf.Clear();
        Fire();
        // A timer from the window's dispatcher queue ticks on the UI thread, so Flush edits Msgs
        // there.
        _timer = dq.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(70);
        _timer.Tick += (_, _) => Flush();
        _timer.Start();
        _cts = new CancellationTokenSource();
        // started means the server accepted the request. added means the assistant message is in
        // Msgs. Together they decide the cleanup on failure.
        bool started = false, added = false;
        try
        {
            await Api.AiSend(ModelId, text, att?.Path, att?.Name ?? "", p =>
                dq.TryEnqueue(() => { UpProg = p < 1 ? p : null; Fire(); }),
                ev =>
                {
                    var t = J.S(ev, "t");
                    if (t == "start")
                    {
                        started = true; UpProg = null;
                        // The server id replaces the temporary id, so this message can later serve
                        // as a paging cursor.
                        if (J.I(ev, "id") > 0) user.Id = J.I(ev, "id");
                        // The assistant message is added once, on whichever of start or delta
                        // comes first.
                        if (!added) { Msgs.Add(_stream); added = true; }
                    }
                    else if (t == "delta")
                    {
                        if (!added) { Msgs.Add(_stream); added = true; }
                        _buf.Append(J.S(ev, "x"));
                    }
                    else if (t == "done")
                    {
                        Flush();
                        var e = J.S(ev, "err");
                        if (J.I(ev, "id") > 0) _stream.Id = J.I(ev, "id");
                        // A reply with no text is removed rather than left as an empty message.
                        if (added && _stream.Content.Length == 0) Msgs.Remove(_stream);
                        if (e.Length > 0) Msgs.Add(Tip(e));
                        // Used changes only when the event carries it.
                        if (Info != null) Info = Info with { Used = ev["used"] != null ? J.L(ev, "used") : Info.Used };
                    }
                }, _cts.Token);
        }
        catch (QuotaException e)
        {
            // Quota refusal: the user message is withdrawn and the input restored. Used is raised
            // to at least Limit, e.g. Used 7 and Limit 10 become 10, so the quota shows as spent.
            Msgs.Remove(user);
            Msgs.Add(Tip(string.IsNullOrEmpty(e.Message) ? "你的当日额度耗尽" : e.Message));
            if (Info != null && Info.Limit > 0) Info = Info with { Used = Math.Max(Info.Used, Info.Limit) };
            onRestore(text, att);
        }
        catch (OperationCanceledException)
        {
            Flush();
            // Stop keeps any partial reply and drops only an empty one, with no tip.
            if (added && _stream.Content.Length == 0) Msgs.Remove(_stream);
        }
        catch (Exception e)
        {
            Flush();
            if (!started) { Msgs.Remove(user); onRestore(text, att); }   // 回退，未扣费
            else
            {
                // After the server accepted the request, the user message stays and the failure is
                // shown as a tip.
                if (added && _stream.Content.Length == 0) Msgs.Remove(_stream);
                Msgs.Add(Tip(string.IsNullOrEmpty(e.Message) ? "请求失败" : e.Message));
            }
            AppState.Toast(string.IsNullOrEmpty(e.Message) ? "请求失败" : e.Message);
        }
        finally
        {
            _timer?.Stop();
            // This final Flush catches text buffered after the last timer tick, before _stream is
            // cleared.
            Flush();
            Streaming = false;
            UpProg = null;
            _stream = null;
            _cts = null;
            Fire();
        }
    }

    // 大图压缩到长边 1600，复制进上传缓存
    public static async Task<string> PrepareImage(StorageFile f)
    {
        using var stream = await f.OpenReadAsync();
        var dec = await BitmapDecoder.CreateAsync(stream);
        uint w = dec.PixelWidth, h = dec.PixelHeight;
        if (w == 0 || h == 0) throw new IOException("无法读取这张图片");
        // Shrinks only. For 4000×3000, scale = 1600/4000 = 0.4, giving 1600×1200. Images of 1600
        // or less on the long side get scale 1 and are copied byte for byte.
        double scale = Math.Min(1.0, 1600.0 / Math.Max(w, h));
        string dst = Path.Combine(Settings.CacheDir("up"), Guid.NewGuid().ToString("N") + Path.GetExtension(f.Name));
        if (scale >= 1)
        {
            await using (var a = stream.AsStreamForRead())
            {
                // The decoder has already read from the stream, so it is rewound before copying.
                a.Position = 0;
                await using (var b = File.Create(dst)) await a.CopyToAsync(b);
            }
        }
        else
        {
            // An empty file is created first so StorageFile can open it for the encoder.
            File.WriteAllBytes(dst, Array.Empty<byte>());
            var file = await StorageFile.GetFileFromPathAsync(dst);
            using var outStream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var enc = await BitmapEncoder.CreateForTranscodingAsync(outStream, dec);
            // Max(1, …) keeps at least one pixel: 1×5000 gives scale 0.32, and 0.32 becomes 1.
            enc.BitmapTransform.ScaledWidth = (uint)Math.Max(1, w * scale);
            enc.BitmapTransform.ScaledHeight = (uint)Math.Max(1, h * scale);
            enc.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            await enc.FlushAsync();
        }
        return dst;
    }
}

// 带进度的请求正文（上传大图用）
public class ProgressContent : HttpContent
{
    private readonly string _path;
    private readonly Action<double> _cb;
    public ProgressContent(string path, Action<double> cb)
    {
        _path = path; _cb = cb;
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    }
    /// <summary>
    /// Copies in 64 KiB chunks and calls back with the fraction done (0 to 1) only when the whole
    /// percent changes, so a large file makes at most about 100 calls.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        await using var fs = File.OpenRead(_path);
        // Max(1) avoids dividing by zero for an empty file.
        long total = Math.Max(1, fs.Length), done = 0;
        int last = -1;
        var buf = new byte[65536];
        int n;
        while ((n = await fs.ReadAsync(buf)) > 0)
        {
            await stream.WriteAsync(buf.AsMemory(0, n));
            done += n;
            int p = (int)(done * 100 / total);
            if (p != last) { last = p; _cb((double)done / total); }
        }
    }
    protected override bool TryComputeLength(out long length)
    {
        // Reports the file size so the request can send a Content-Length.
        length = new FileInfo(_path).Length;
        return true;
    }
}
