// Stand-in for the team server: the envelope, the account, the project files and the chat.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApiServer;

public sealed partial class StandIn
{
    public sealed class UserRec
    {
        public int Id;
        public string Username = "", Password = "", Name = "", Studio = "", Position = "", Phone = "", AvatarVer = "";
        public Dictionary<string, int> Perms = new();
        public bool CanMeeting, AiEnabled;
        public long AiLimit;
        public byte[]? Avatar;
    }
    public sealed class ProjectRec { public int Id; public string Name = ""; public List<int> Members = new(); }
    public sealed class ModelRec { public int Id; public string Name = ""; public bool Vision; }
    sealed class Seed { public List<UserRec> Users = new(); public List<ProjectRec> Projects = new(); public List<ModelRec> AiModels = new(); }
    sealed record FileRec(int Id, int ProjectId, string Cat, string Name, string Ext, int UploaderId, string Date,
                          string Version, string Intro, byte[] Data, byte[]? Icon);
    // ToId is 0 for a project group message, else the receiver of a one-to-one message.
    sealed record MsgRec(int Id, int ProjectId, int ToId, int FromId, string Type, string Content, string FName,
                         int Duration, string Time, byte[]? Data);
    sealed class Refusal(int status, string message) : Exception(message) { public int Status => status; }

    static readonly string[] Cats = { "apk", "source", "plan", "art", "audio" };
    readonly object _lock = new();
    readonly Dictionary<int, UserRec> _users;
    readonly List<ProjectRec> _projects;
    readonly Dictionary<string, string> _captchas = new();
    readonly Dictionary<string, int> _tokens = new();
    readonly List<FileRec> _files = new();
    readonly List<MsgRec> _msgs = new();
    readonly Dictionary<(int, string), int> _readMarks = new();
    TaskCompletionSource _pulse = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // One counter for every id handed out; starting above 0 keeps the poll cursor from ever being 0,
    // which would make the client ask "since 0" (answered at once) over and over.
    int _nextId = 1;

    public StandIn(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath),
            new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        _users = seed.Users.ToDictionary(u => u.Id);
        _projects = seed.Projects;
        _models = seed.AiModels;
    }

    public static WebApplication Create(string[] args)
    {
        var b = WebApplication.CreateSlimBuilder(args);
        b.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var s = new StandIn(b.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        b.Services.AddSingleton(s);
        var app = b.Build();
        app.Map("/api.php", (Func<HttpContext, Task<IResult>>)s.Handle);
        return app;
    }

    /// The code a captcha image shows, for tests that play the user reading it.
    public string? CaptchaCode(string id) { lock (_lock) return _captchas.GetValueOrDefault(id); }

    static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    static IResult Ok(JsonObject o) { o["ok"] = true; return Results.Json(o); }
    static IResult Fail(int status, string error) => Results.Json(new JsonObject { ["ok"] = false, ["error"] = error }, statusCode: status);

    async Task<IResult> Handle(HttpContext c)
    {
        var q = c.Request.Query;
        var f = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
        string P(string k) => f.TryGetValue(k, out var v) ? v.ToString() : q[k].ToString();
        int N(string k) => int.TryParse(P(k), out var v) ? v : 0;
        var a = q["a"].ToString();
        try
        {
            if (a == "captcha") return NewCaptcha();
            if (a == "login") return Login(P("username"), P("password"), P("captcha_id"), P("captcha"));
            var token = c.Request.Headers["X-Token"].ToString();
            if (token.Length == 0) token = q["token"].ToString();
            UserRec me;
            lock (_lock)
            {
                if (!_tokens.TryGetValue(token, out var uid)) return Fail(401, "登录已失效，请重新登录");
                me = _users[uid];
            }
            if (a == "poll") return await Poll(me, N("since"), N("wait"), c.RequestAborted);
            if (a == "ai_send") return await AiSend(c, me, N("model_id"), P("text"), f.Files["file"], P("name"));
            lock (_lock)
                return a switch
                {
                    "me" => Ok(new JsonObject { ["user"] = UserJson(me) }),
                    "logout" => Logout(token),
                    "avatar_upload" => AvatarUpload(me, f.Files["file"]),
                    "avatar" => _users.TryGetValue(N("id"), out var u) && u.Avatar != null ? Results.Bytes(u.Avatar, "image/png") : Fail(404, "没有头像"),
                    "files" => Files(me, N("project_id"), P("cat")),
                    "upload" => Upload(me, N("project_id"), P("cat"), P("name"), P("version"), P("intro"), f.Files["file"]),
                    "delete" => Delete(me, N("id")),
                    "download" => Results.Bytes(VisibleFile(me, N("id")).Data, "application/octet-stream"),
                    "icon" => VisibleFile(me, N("id")).Icon is { } icon ? Results.Bytes(icon, "image/png") : Fail(404, "没有图标"),
                    "conversations" => Conversations(me, N("project_id")),
                    "history" => History(me, P("conv"), N("before")),
                    "send" => Send(me, P("conv"), P("type"), P("content"), N("duration"), P("name"), f.Files["file"]),
                    "chat_read" => ChatRead(me, P("conv"), N("last_id")),
                    "chat_file" => ChatFile(me, N("id")),
                    "meeting_active" => MeetingActive(me, N("project_id")),
                    "meeting_start" => MeetingStart(me, N("project_id"), P("title")),
                    "meeting_leave" => MeetingLeave(me, N("id")),
                    "meeting_end" => MeetingEnd(me, N("id")),
                    "meeting_join" => MeetingJoin(me, N("id")),
                    "meeting_poll" => MeetingPoll(me, N("id"), N("since")),
                    "meeting_signal" => MeetingSignal(me, N("id"), N("to"), P("type"), P("data")),
                    "ai_info" => AiInfo(me),
                    "ai_history" => AiHistory(me, N("before")),
                    "ai_new" => AiNew(me),
                    _ => Fail(404, "未知接口"),
                };
        }
        catch (Refusal r) { return Fail(r.Status, r.Message); }
    }

    // ===== 账户 =====

    IResult NewCaptcha()
    {
        var code = RandomNumberGenerator.GetInt32(10000).ToString("D4");
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        lock (_lock) _captchas[id] = code;
        return Ok(new JsonObject { ["id"] = id, ["image"] = Convert.ToBase64String(CaptchaImage.Png(code)) });
    }

    IResult Login(string username, string password, string cid, string code)
    {
        lock (_lock)
        {
            // One use per id: a wrong try spends it too.
            if (!_captchas.Remove(cid, out var want) || want != code.Trim()) throw new Refusal(403, "验证码错误");
            var u = _users.Values.FirstOrDefault(x => x.Username == username && x.Password == password)
                    ?? throw new Refusal(403, "账号或密码错误");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens[token] = u.Id;
            return Ok(new JsonObject { ["token"] = token, ["user"] = UserJson(u) });
        }
    }

    IResult Logout(string token)
    {
        _tokens.Remove(token);
        return Ok(new JsonObject());
    }

    JsonObject UserJson(UserRec u) => new()
    {
        ["id"] = u.Id, ["username"] = u.Username, ["name"] = u.Name, ["studio"] = u.Studio, ["position"] = u.Position,
        ["phone"] = u.Phone, ["avatar_ver"] = u.AvatarVer, ["can_meeting"] = u.CanMeeting,
        ["projects"] = new JsonArray(_projects.Where(p => p.Members.Contains(u.Id))
            .Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name }).ToArray()),
        ["perms"] = new JsonObject(Cats.Select(c => KeyValuePair.Create(c, (JsonNode?)u.Perms.GetValueOrDefault(c)))),
    };

    static byte[] Bytes(IFormFile? file)
    {
        if (file == null) throw new Refusal(400, "缺少文件");
        using var ms = new MemoryStream();
        file.CopyTo(ms);
        return ms.ToArray();
    }

    IResult AvatarUpload(UserRec me, IFormFile? file)
    {
        me.Avatar = Bytes(file);
        me.AvatarVer = (++_nextId).ToString();
        return Ok(new JsonObject { ["avatar_ver"] = me.AvatarVer });
    }

    // ===== 文件 =====

    ProjectRec Member(UserRec me, int pid) =>
        _projects.FirstOrDefault(p => p.Id == pid && p.Members.Contains(me.Id)) ?? throw new Refusal(403, "你不是该项目的成员");

    int Level(UserRec me, int pid, string cat)
    {
        Member(me, pid);
        if (!Cats.Contains(cat)) throw new Refusal(400, "未知类目");
        return me.Perms.GetValueOrDefault(cat);
    }

    FileRec VisibleFile(UserRec me, int id)
    {
        var file = _files.FirstOrDefault(x => x.Id == id) ?? throw new Refusal(410, "文件不存在或已删除");
        if (Level(me, file.ProjectId, file.Cat) < 1) throw new Refusal(403, "无权访问");
        return file;
    }

    IResult Files(UserRec me, int pid, string cat)
    {
        if (Level(me, pid, cat) < 1) throw new Refusal(403, "无权访问");
        var list = _files.Where(x => x.ProjectId == pid && x.Cat == cat).OrderByDescending(x => x.Id).Select(x => (JsonNode)new JsonObject
        {
            ["id"] = x.Id, ["name"] = x.Name, ["ext"] = x.Ext, ["size"] = x.Data.Length, ["uploader_id"] = x.UploaderId,
            ["uploader"] = _users[x.UploaderId].Name, ["date"] = x.Date, ["version"] = x.Version, ["intro"] = x.Intro,
            ["has_icon"] = x.Icon != null,
        });
        return Ok(new JsonObject { ["files"] = new JsonArray(list.ToArray()) });
    }

    IResult Upload(UserRec me, int pid, string cat, string name, string version, string intro, IFormFile? file)
    {
        if (Level(me, pid, cat) < 2) throw new Refusal(403, "无上传权限");
        if (name.Length == 0) name = file?.FileName ?? "";
        if (cat == "apk" && !name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)) throw new Refusal(400, "安装包模块只能上传 APK 文件");
        if (cat == "apk" && version.Trim().Length == 0) throw new Refusal(400, "请填写版本号");
        var data = Bytes(file);
        var ext = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..].ToLowerInvariant() : "";
        var rec = new FileRec(++_nextId, pid, cat, name, ext, me.Id, Now, version.Trim(), intro, data, ext == "apk" ? ApkIcon(data) : null);
        _files.Add(rec);
        return Ok(new JsonObject { ["id"] = rec.Id });
    }

    /// An APK is a zip; its launcher icon is the largest ic_launcher.png entry.
    static byte[]? ApkIcon(byte[] apk)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(apk));
            var e = zip.Entries.Where(x => x.Name == "ic_launcher.png").OrderByDescending(x => x.Length).FirstOrDefault();
            if (e == null) return null;
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        catch (InvalidDataException) { return null; }
    }

    IResult Delete(UserRec me, int id)
    {
        var file = VisibleFile(me, id);
        var level = me.Perms.GetValueOrDefault(file.Cat);
        if (!(level >= 3 || (level == 2 && file.UploaderId == me.Id))) throw new Refusal(403, "无删除权限");
        _files.Remove(file);
        return Ok(new JsonObject());
    }

    // ===== 聊天 =====

    bool Sees(UserRec me, MsgRec m) =>
        m.ToId == 0 ? _projects.Any(p => p.Id == m.ProjectId && p.Members.Contains(me.Id)) : m.FromId == me.Id || m.ToId == me.Id;

    /// The conversation key as the reader sees it: g&lt;project&gt;, or u&lt;the other user&gt;.
    static string ConvOf(MsgRec m, int reader) => m.ToId == 0 ? $"g{m.ProjectId}" : $"u{(m.FromId == reader ? m.ToId : m.FromId)}";

    /// The messages of a conversation key from the reader's side; refuses keys the reader may not open.
    Func<MsgRec, bool> InConv(UserRec me, string conv)
    {
        _ = int.TryParse(conv.Length > 1 ? conv[1..] : "", out var id);
        if (conv.StartsWith('g')) { Member(me, id); return m => m.ToId == 0 && m.ProjectId == id; }
        if (conv.StartsWith('u') && id != me.Id && _users.ContainsKey(id))
            return m => (m.FromId == me.Id && m.ToId == id) || (m.FromId == id && m.ToId == me.Id);
        throw new Refusal(404, "会话不存在");
    }

    JsonObject MsgJson(MsgRec m, int reader)
    {
        var from = _users[m.FromId];
        return new JsonObject
        {
            ["id"] = m.Id, ["conv"] = ConvOf(m, reader), ["from_id"] = m.FromId, ["from_name"] = from.Name,
            ["from_pos"] = from.Position, ["from_av"] = from.AvatarVer, ["type"] = m.Type, ["content"] = m.Content,
            ["fname"] = m.FName, ["size"] = m.Data?.Length ?? 0, ["duration"] = m.Duration, ["time"] = m.Time,
            ["project_id"] = m.ProjectId, ["project_name"] = _projects.FirstOrDefault(p => p.Id == m.ProjectId)?.Name ?? "",
        };
    }

    /// The conversation list's preview, as the client's Msg.Preview shows a message.
    static string Preview(MsgRec m) => m.Type switch
    {
        "image" => "[图片]", "voice" => "[语音]", "video" => "[视频]", "file" => "[文件]",
        "meeting" => "[会议] " + (JsonNode.Parse(m.Content)?["title"]?.ToString() ?? ""),
        _ => m.Content.Length > 60 ? m.Content[..60] : m.Content,
    };

    JsonObject Summary(UserRec me, string conv)
    {
        var inConv = InConv(me, conv);
        var mark = _readMarks.GetValueOrDefault((me.Id, conv));
        var last = _msgs.LastOrDefault(inConv);
        return new JsonObject
        {
            ["preview"] = last == null ? "" : Preview(last), ["time"] = last?.Time ?? "",
            ["unread"] = _msgs.Count(m => inConv(m) && m.FromId != me.Id && m.Id > mark),
        };
    }

    IResult Conversations(UserRec me, int pid)
    {
        var members = Member(me, pid).Members.Where(id => id != me.Id).Select(id =>
        {
            var u = _users[id];
            var o = Summary(me, $"u{id}");
            o["id"] = id; o["name"] = u.Name; o["position"] = u.Position; o["avatar_ver"] = u.AvatarVer;
            return (JsonNode)o;
        });
        return Ok(new JsonObject { ["group"] = Summary(me, $"g{pid}"), ["members"] = new JsonArray(members.ToArray()) });
    }

    IResult History(UserRec me, string conv, int before)
    {
        var inConv = InConv(me, conv);
        var page = _msgs.Where(m => inConv(m) && (before <= 0 || m.Id < before)).TakeLast(30);
        return Ok(new JsonObject { ["messages"] = new JsonArray(page.Select(m => (JsonNode)MsgJson(m, me.Id)).ToArray()) });
    }

    MsgRec Post(UserRec me, string conv, string type, string content, string fname, int duration, byte[]? data)
    {
        InConv(me, conv);
        var id = int.Parse(conv[1..]);
        var m = conv[0] == 'g' ? new MsgRec(++_nextId, id, 0, me.Id, type, content, fname, duration, Now, data)
                               : new MsgRec(++_nextId, 0, id, me.Id, type, content, fname, duration, Now, data);
        _msgs.Add(m);
        // Wakes every waiting poll.
        _pulse.TrySetResult();
        _pulse = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return m;
    }

    IResult Send(UserRec me, string conv, string type, string content, int duration, string name, IFormFile? file)
    {
        if (type is not ("text" or "image" or "voice" or "video" or "file")) throw new Refusal(400, "不支持的消息类型");
        if (type == "text" ? content.Trim().Length == 0 : file == null) throw new Refusal(400, "消息内容为空");
        var m = Post(me, conv, type, content, type == "text" ? "" : (name.Length > 0 ? name : file!.FileName), duration,
                     type == "text" ? null : Bytes(file));
        return Ok(new JsonObject { ["message"] = MsgJson(m, me.Id) });
    }

    IResult ChatRead(UserRec me, string conv, int lastId)
    {
        InConv(me, conv);
        // The read mark only moves up.
        _readMarks[(me.Id, conv)] = Math.Max(_readMarks.GetValueOrDefault((me.Id, conv)), lastId);
        return Ok(new JsonObject());
    }

    IResult ChatFile(UserRec me, int id)
    {
        var m = _msgs.FirstOrDefault(x => x.Id == id && x.Data != null && Sees(me, x)) ?? throw new Refusal(404, "附件不存在");
        return Results.Bytes(m.Data!, "application/octet-stream");
    }

    /// since 0 answers at once with the current cursor; otherwise holds up to wait seconds for a message.
    async Task<IResult> Poll(UserRec me, int since, int wait, CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddSeconds(since <= 0 ? 0 : Math.Clamp(wait, 0, 60));
        while (true)
        {
            Task pulse;
            lock (_lock)
            {
                var list = since <= 0 ? new() : _msgs.Where(m => m.Id > since && m.FromId != me.Id && Sees(me, m)).ToList();
                var left = until - DateTime.UtcNow;
                if (list.Count > 0 || left <= TimeSpan.Zero)
                    return Ok(new JsonObject
                    {
                        ["messages"] = new JsonArray(list.Select(m => (JsonNode)MsgJson(m, me.Id)).ToArray()),
                        ["last"] = Math.Max(since, _nextId),
                    });
                pulse = Task.WhenAny(_pulse.Task, Task.Delay(left, ct));
            }
            await pulse;
            ct.ThrowIfCancellationRequested();
        }
    }
}
