/*
 * Wraps the server's single api.php endpoint, where the query-string parameter a selects the
 * action, as typed static calls for accounts, project files, chat, meetings, downloads and the AI
 * assistant. Most calls build a request with Req, which attaches the current token as the X-Token
 * header, then send it through Exec, which parses the JSON envelope and turns failures into
 * exceptions. Raw, DownloadTo and AiSend send directly on the shared HttpClient and handle status
 * codes themselves. A 401 from Exec, Raw or AiSend raises AuthLost before anything else happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaRel;

/// <summary>与服务器 api.php 通信。</summary>
public static class Api
{
    /// <summary>服务器根地址；所有接口挂在 &lt;根&gt;/api.php 下。部署时可重设，其余代码一律走 Base。</summary>
    public static string BaseUrl = "https://server.example/";
    /// <summary>
    /// Recomputed on every access, so a change to BaseUrl applies to the next request without any
    /// reinitialisation.
    /// </summary>
    static string Base => BaseUrl + "api.php";

    /// <summary>
    /// Reads and writes go straight to Settings.Token, so a new value is picked up by the next Req
    /// or MediaUrl call.
    /// </summary>
    public static string Token
    {
        get => Settings.Token;
        set => Settings.Token = value;
    }

    /// <summary>401 表示登录已失效：外壳据此弹窗并把主界面切回登录页。</summary>
    public static event Action<string>? AuthLost;

    /// <summary>
    /// Lets code outside this class fire the same session-lost notification that Exec, Raw and
    /// AiSend fire on a 401.
    /// </summary>
    public static void RaiseAuthLost(string m) => AuthLost?.Invoke(m);

    static readonly HttpClient Http;

    static Api()
    {
        // Only connecting is limited to 20 seconds. The overall timeout is infinite, so long
        // polls, large uploads and streamed AI replies are cut short only by their cancellation
        // tokens.
        var h = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) };
        Http = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>带令牌的媒体地址（图片/下载直链）。</summary>
    public static string MediaUrl(string q) => $"{Base}?{q}&token={Uri.EscapeDataString(Token)}";
    /// <summary>
    /// The v parameter changes the URL whenever the avatar version changes, so an old cached image
    /// is not reused for a new avatar.
    /// </summary>
    public static string AvatarUrlOf(int id, string ver) => MediaUrl($"a=avatar&id={id}&v={Uri.EscapeDataString(ver)}");
    public static string AvatarUrl(User u) => AvatarUrlOf(u.Id, u.AvatarVer);
    public static string IconUrl(int id) => MediaUrl($"a=icon&id={id}");
    public static string FileUrl(int id) => MediaUrl($"a=download&id={id}");
    public static string ChatFileUrl(int id) => MediaUrl($"a=chat_file&id={id}");

    /// <summary>
    /// Media URLs carry the escaped token in the query string, but requests built here send it as
    /// the X-Token header. A missing method defaults to GET.
    /// </summary>
    static HttpRequestMessage Req(string q, HttpMethod? m = null, HttpContent? body = null)
    {
        var req = new HttpRequestMessage(m ?? HttpMethod.Get, Base + "?" + q) { Content = body };
        req.Headers.Add("X-Token", Token);
        return req;
    }

    /// <summary>发请求并解析统一外壳；非 ok 时按 HTTP 码区分"令牌失效"与"通用错误"。</summary>
    static async Task<JsonNode> Exec(HttpRequestMessage req, CancellationToken ct = default)
    {
        // The body is read whatever the status, because errors also come back as JSON carrying ok
        // and error fields.
        using var r = await Http.SendAsync(req, ct);
        var body = await r.Content.ReadAsStringAsync(ct);
        JsonNode? j = null;
        try { j = JsonNode.Parse(body); } catch { }
        // 非 JSON 的响应（服务器报错页/HTML）也给出说明，而不是抛不透的原始解析异常。
        if (j == null) throw new IOException($"服务器响应异常(HTTP {(int)r.StatusCode})");
        // The ok flag is checked before the status code, so a body with ok true is returned even
        // under a non-2xx status.
        if (J.B(j, "ok")) return j;
        var msg = J.S(j, "error"); if (msg.Length == 0) msg = "请求失败";
        // Status decides the exception type: 401 fires AuthLost and then throws AuthException, 410
        // throws GoneException, and anything else throws IOException carrying the server's message
        // or the generic fallback.
        if (r.StatusCode == HttpStatusCode.Unauthorized)
        {
            AuthLost?.Invoke(msg);
            throw new AuthException(msg);
        }
        if (r.StatusCode == HttpStatusCode.Gone) throw new GoneException(msg);
        throw new IOException(msg);
    }

    static Task<JsonNode> Get(string q, CancellationToken ct = default) => Exec(Req(q), ct);
    static Task<JsonNode> Post(string q, HttpContent body, CancellationToken ct = default) => Exec(Req(q, HttpMethod.Post, body), ct);

    /// <summary>
    /// Turns tuples into form fields in the order given. Calling it with no arguments gives an
    /// empty form body for actions that need a POST but no fields.
    /// </summary>
    static FormUrlEncodedContent Form(params (string, string)[] kv) =>
        new(kv.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));

    // ===== 账户 =====

    /// <summary>取一条图形验证码：返回（captcha_id，图片字节）。</summary>
    public static async Task<(string id, byte[] image)> Captcha()
    {
        var j = await Get("a=captcha");
        // The image arrives Base64-encoded in JSON and is decoded here. A malformed string makes
        // Convert throw FormatException.
        return (J.S(j, "id"), Convert.FromBase64String(J.S(j, "image")));
    }

    public static async Task<User> Login(string username, string password, string cid, string code)
    {
        // The captcha id from Captcha must be sent along with the typed code. The device id is
        // included with the credentials.
        var j = await Post("a=login", Form(("username", username), ("password", password), ("captcha_id", cid), ("captcha", code), ("device", Settings.DeviceId)));
        Token = J.S(j, "token");
        // The stored token is replaced first, so every later request runs under the new session.
        // The chat cursor is then reset so Poll starts from zero for this session.
        Settings.ChatSince = 0; // 新会话独立的消息游标
        return ParseUser(j["user"]!);
    }

    public static async Task<User> Me() => ParseUser((await Get("a=me"))["user"]!);

    /// <summary>退出登录（服务器端吊销本 token）。调用方负责随后清除本地令牌。</summary>
    public static async Task Logout() => await Post("a=logout", Form());

    static User ParseUser(JsonNode j)
    {
        var projects = J.Arr(j, "projects").Select(o => new Project(J.I(o, "id"), J.S(o, "name"))).ToList();
        // One permission value is read for each entry in Cats.All, keyed by that entry's Item1, so
        // the dictionary has exactly those keys whatever the server sends.
        var perms = Cats.All.ToDictionary(c => c.Item1, c => J.I(j["perms"], c.Item1));
        return new User(J.I(j, "id"), J.S(j, "username"), J.S(j, "name"), J.S(j, "studio"), J.S(j, "position"),
                        J.S(j, "phone"), J.S(j, "avatar_ver"), projects, perms, J.B(j, "can_meeting"));
    }

    // ===== 文件 =====

    public static async Task<List<FileItem>> Files(int projectId, string cat)
    {
        var j = await Get($"a=files&project_id={projectId}&cat={cat}");
        // IsApk comes from the requested category, not from the server, so every item from a
        // cat=apk query is flagged.
        return J.Arr(j, "files").Select(o => new FileItem
        {
            Id = J.I(o, "id"), Name = J.S(o, "name"), Ext = J.S(o, "ext"), Size = J.L(o, "size"),
            UploaderId = J.I(o, "uploader_id"), Uploader = J.S(o, "uploader"), Date = J.S(o, "date"),
            Version = J.S(o, "version"), Intro = J.S(o, "intro"), HasIcon = J.B(o, "has_icon"), IsApk = cat == "apk"
        }).ToList();
    }
    public static Task Delete(int id) => Post("a=delete", Form(("id", id.ToString())));

    public static async Task Upload(int projectId, string cat, string path, string name, string version, string intro, Action<double> prog)
    {
        // The file part's filename is the user-supplied name, not the local path. ProgressContent
        // reports upload progress through prog.
        var mp = new MultipartFormDataContent
        {
            { new StringContent(projectId.ToString()), "project_id" }, { new StringContent(cat), "cat" },
            { new StringContent(name), "name" }, { new StringContent(version), "version" }, { new StringContent(intro), "intro" },
            { new ProgressContent(path, prog), "file", name }
        };
        await Post("a=upload", mp);
    }

    public static async Task UploadAvatar(string path, Action<double> prog)
    {
        var mp = new MultipartFormDataContent { { new ProgressContent(path, prog), "file", "avatar" } };
        await Post("a=avatar_upload", mp);
    }

    // ===== 聊天 =====

    static Msg ParseMsg(JsonNode o) => new(J.I(o, "id"), J.S(o, "conv"), J.I(o, "from_id"), J.S(o, "from_name"), J.S(o, "from_pos"),
        J.S(o, "from_av"), J.S(o, "type"), J.S(o, "content"), J.S(o, "fname"), J.L(o, "size"), J.I(o, "duration"), J.S(o, "time"),
        J.I(o, "project_id"), J.S(o, "project_name"));

    public static async Task<(ConvItem group, List<ConvItem> members)> Conversations(int pid)
    {
        var j = await Get($"a=conversations&project_id={pid}");
        // The group conversation always gets key g plus the project id, and each member gets u
        // plus their user id. These keys are the conv values passed to History, Send and ChatRead.
        var g = j["group"]!;
        var group = new ConvItem
        {
            Key = $"g{pid}", Title = "项目群", Sub = "全体成员",
            Preview = J.S(g, "preview"), Time = J.S(g, "time"), Unread = J.I(g, "unread")
        };
        var members = J.Arr(j, "members")
            .Select(o => new ConvItem { Key = $"u{J.I(o, "id")}", Title = J.S(o, "name"), Sub = J.S(o, "position"),
                                        UserId = J.I(o, "id"), Av = J.S(o, "avatar_ver"),
                                        Preview = J.S(o, "preview"), Time = J.S(o, "time"), Unread = J.I(o, "unread") })
            .ToList();
        return (group, members);
    }

    public static async Task<List<Msg>> History(string conv, int before)
    {
        // before is passed through as given, so the caller controls paging by handing in a message
        // id.
        var j = await Get($"a=history&conv={conv}&before={before}");
        return J.Arr(j, "messages").Select(ParseMsg).ToList();
    }

    /// <summary>发送一条消息；可附带文件（带上传进度）。</summary>
    public static async Task<Msg> Send(string conv, string type, string content, string? path, string? name,
                                       int duration, Action<double>? prog = null)
    {
        var mp = new MultipartFormDataContent
        {
            { new StringContent(conv), "conv" }, { new StringContent(type), "type" },
            { new StringContent(content), "content" }, { new StringContent(duration.ToString()), "duration" }
        };
        // With no path, only the four text fields are sent. With a path, name must also be
        // non-null, and a missing progress callback is replaced with a no-op.
        if (path != null)
        {
            mp.Add(new StringContent(name!), "name");
            mp.Add(new ProgressContent(path, prog ?? (_ => { })), "file", name!);
        }
        return ParseMsg((await Post("a=send", mp))["message"]!);
    }

    /// <summary>已读回执（单调上推）。</summary>
    public static Task ChatRead(string conv, int lastId) =>
        Post("a=chat_read", Form(("conv", conv), ("last_id", lastId.ToString())));

    /// <summary>长轮询拉取新消息；CancellationToken 用于切换/退出时中止等待。</summary>
    public static async Task<(List<Msg> msgs, int last)> Poll(int since, int wait, CancellationToken ct)
    {
        // The last value returned is meant to be the next since. For example, Poll(120, …)
        // returning last 125 leads to Poll(125, …). Cancelling ct ends the wait with an
        // OperationCanceledException.
        var j = await Get($"a=poll&since={since}&wait={wait}", ct);
        return (J.Arr(j, "messages").Select(ParseMsg).ToList(), J.I(j, "last"));
    }

    // ===== 会议 =====

    public record MeetingInfo(int Id, string Title, string HostName, int Count);

    public static async Task<MeetingInfo?> MeetingActive(int pid)
    {
        // A response without a meeting node means no meeting is running, and null is returned.
        var m = (await Get($"a=meeting_active&project_id={pid}"))["meeting"];
        return m == null ? null : new MeetingInfo(J.I(m, "id"), J.S(m, "title"), J.S(m, "host_name"), J.I(m, "count"));
    }

    /// <summary>
    /// Returns only the new meeting's id, read from the meeting node of the response.
    /// </summary>
    public static async Task<int> MeetingStart(int pid, string title) =>
        J.I((await Post("a=meeting_start", Form(("project_id", pid.ToString()), ("title", title))))["meeting"], "id");
    public static Task MeetingLeave(int id) => Post("a=meeting_leave", Form(("id", id.ToString())));
    public static Task MeetingEnd(int id) => Post("a=meeting_end", Form(("id", id.ToString())));

    /// <summary>原始请求：不走 Exec，调用方只关心 状态码 + 响应体；401 时仍触发登录失效事件。</summary>
    public static async Task<(int Status, string Body)> Raw(string method, string q, Dictionary<string, string>? form)
    {
        // Any method other than exactly "POST" is sent as GET. A null form means no body.
        using var req = Req(q, method == "POST" ? HttpMethod.Post : HttpMethod.Get,
            form == null ? null : new FormUrlEncodedContent(form));
        using var r = await Http.SendAsync(req);
        var body = await r.Content.ReadAsStringAsync();
        // Unlike Exec, nothing is thrown. A 401 only fires AuthLost, using the server's error text
        // if the body parses and has one, otherwise the fixed message. Every status is returned to
        // the caller.
        if (r.StatusCode == HttpStatusCode.Unauthorized)
        {
            var msg = "登录已失效";
            try { var e = J.S(JsonNode.Parse(body), "error"); if (e.Length > 0) msg = e; } catch { }
            AuthLost?.Invoke(msg);
        }
        return ((int)r.StatusCode, body);
    }

    static async Task DownloadTo(string url, string dest, long expect, Action<double>? prog, CancellationToken ct)
    {
        // The download is skipped when a file of the expected size already exists. A zero expected
        // size never matches, so such files are always fetched again.
        if (File.Exists(dest) && new FileInfo(dest).Length == expect && expect > 0)
            return; // 已是同一文件，免重下
        // The request has no X-Token header, because the URL passed in already carries the token.
        // ResponseHeadersRead lets the body be copied as it arrives instead of being buffered
        // first.
        using var r = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url),
                                           HttpCompletionOption.ResponseHeadersRead, ct);
        if (!r.IsSuccessStatusCode) throw new IOException($"下载失败(HTTP {(int)r.StatusCode})");
        var total = r.Content.Headers.ContentLength ?? -1;
        long done = 0;
        // Data goes to a .part file and is moved over dest only after the copy finishes, so dest
        // never holds a half-written download.
        var tmp = dest + ".part";
        await using (var src = await r.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(tmp))
        {
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Progress is reported only when Content-Length is known. For example, after the
                // first 64 KB chunk of a 1,000,000-byte file it reports 65536/1000000 ≈ 0.066.
                if (total > 0) prog?.Invoke((double)done / total);
            }
        }
        File.Move(tmp, dest, true);
    }

    /// <summary>下载文件到工作缓存，返回本地路径（UI 再决定是打开还是另存）。</summary>
    public static async Task<string> DownloadFile(FileItem f, Action<double>? prog = null, CancellationToken ct = default)
    {
        // The file id prefix keeps same-named files apart in the shared cache folder, giving names
        // like 12_report.pdf.
        var dest = Path.Combine(Settings.CacheDir("dl"), f.Id + "_" + Fmt.SafeName(f.Name));
        await DownloadTo(FileUrl(f.Id), dest, f.Size, prog, ct);
        return dest;
    }

    public static async Task<string> DownloadChat(Msg m, Action<double>? prog = null, CancellationToken ct = default)
    {
        // The c prefix keeps chat attachment ids separate from project file ids in the same dl
        // folder, so c12_x and 12_x do not collide.
        var dest = Path.Combine(Settings.CacheDir("dl"), "c" + m.Id + "_" + Fmt.SafeName(m.FName));
        await DownloadTo(ChatFileUrl(m.Id), dest, m.Size, prog, ct);
        return dest;
    }

    public static string SaveToDownloads(string src, string name)
    {
        var dest = Path.Combine(Settings.DownloadsDir(), Fmt.SafeName(name));
        // An existing file of the same sanitised name in Downloads is overwritten.
        File.Copy(src, dest, true);
        return dest;
    }

    // ===== AI 助手 =====

    public static async Task<AiInfo> AiInfoGet()
    {
        var j = await Get("a=ai_info");
        var models = J.Arr(j, "models").Select(o => new AiModel(J.I(o, "id"), J.S(o, "name"), J.B(o, "vision"))).ToList();
        // The limit and used values are read as longs. Models carry a vision flag.
        return new AiInfo(J.B(j, "enabled"), J.L(j, "limit"), J.L(j, "used"), models);
    }

    public static async Task<List<AiMsg>> AiHistory(int before)
    {
        var j = await Get($"a=ai_history&before={before}");
        return J.Arr(j, "messages").Select(o => new AiMsg
        {
            Id = J.I(o, "id"), Role = J.S(o, "role"), Content = J.S(o, "content"),
            AttType = J.S(o, "att_type"), AttName = J.S(o, "att_name")
        }).ToList();
    }

    public static Task AiNew() => Post("a=ai_new", Form());

    /// <summary>发送一轮提问，流式读回 NDJSON，每行一个事件交给 onEvent。
    /// 额度不足时抛出 QuotaException（服务器返回 code=quota），前端据此弹窗引导申请增加。</summary>
    public static async Task AiSend(int modelId, string text, string? path, string? name, Action<double>? prog,
                                    Action<JsonNode> onEvent, CancellationToken ct)
    {
        var mp = new MultipartFormDataContent
        {
            { new StringContent(modelId.ToString()), "model_id" }, { new StringContent(text), "text" }
        };
        if (path != null)
        {
            mp.Add(new StringContent(name!), "name");
            mp.Add(new ProgressContent(path, prog), "file", name!);
        }
        // The request is built with Req, so it carries X-Token, but it is not sent through Exec.
        // Streamed replies are not one JSON envelope, so this method handles the status itself.
        using var r = await Http.SendAsync(Req("a=ai_send", HttpMethod.Post, mp),
                                           HttpCompletionOption.ResponseHeadersRead, ct);
        // An ndjson content type is treated as a successful stream whatever the status code.
        if ((r.Content.Headers.ContentType?.ToString() ?? "").Contains("ndjson"))
        {
            await using var st = await r.Content.ReadAsStreamAsync(ct);
            using var rd = new StreamReader(st, Encoding.UTF8);
            string? line;
            while ((line = await rd.ReadLineAsync(ct)) != null)
            {
                // Blank lines are skipped and lines that fail to parse are dropped silently. Each
                // parsed event reaches onEvent in stream order.
                if (string.IsNullOrWhiteSpace(line)) continue;
                JsonNode? e = null; try { e = JsonNode.Parse(line); } catch { }
                if (e != null) onEvent(e);
            }
            return;
        }
        // 非流式响应：整体是 JSON，同样抛出供前端识别
        var body = await r.Content.ReadAsStringAsync(ct);
        // This branch always throws, even for a 200. The message falls back to the HTTP status
        // when the body has no error text.
        JsonNode? j = null; try { j = JsonNode.Parse(body); } catch { }
        var msg = J.S(j, "error"); if (msg.Length == 0) msg = $"服务器响应异常(HTTP {(int)r.StatusCode})";
        if (r.StatusCode == HttpStatusCode.Unauthorized) { AuthLost?.Invoke(msg); throw new AuthException(msg); }
        // A 401 is handled before the quota code is checked, so an expired session never shows up
        // as a quota error.
        if (J.S(j, "code") == "quota") throw new QuotaException(msg);
        throw new IOException(msg);
    }
}
