// Stand-in for the team server: the AI assistant, its conversations and daily quota (answers: EchoModel).
using System.Text.Json.Nodes;

namespace ApiServer;

public sealed partial class StandIn
{
    sealed record AiRec(int Id, string Role, string Content, string AttType, string AttName);

    static readonly string[] ImageExt = { "jpg", "jpeg", "png", "gif", "webp", "bmp" };
    readonly List<ModelRec> _models;
    readonly Dictionary<int, List<AiRec>> _aiConv = new();
    readonly Dictionary<(int, DateTime), long> _aiUsed = new();

    List<AiRec> AiConv(UserRec me) => _aiConv.TryGetValue(me.Id, out var c) ? c : _aiConv[me.Id] = new();
    long Used(UserRec me) => _aiUsed.GetValueOrDefault((me.Id, DateTime.Today));

    IResult AiInfo(UserRec me) => Ok(new JsonObject
    {
        ["enabled"] = me.AiEnabled, ["limit"] = me.AiLimit, ["used"] = Used(me),
        ["models"] = new JsonArray(_models.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["name"] = m.Name, ["vision"] = m.Vision }).ToArray()),
    });

    IResult AiHistory(UserRec me, int before)
    {
        var page = AiConv(me).Where(m => before <= 0 || m.Id < before).TakeLast(30);
        return Ok(new JsonObject
        {
            ["messages"] = new JsonArray(page.Select(m => (JsonNode)new JsonObject
            {
                ["id"] = m.Id, ["role"] = m.Role, ["content"] = m.Content, ["att_type"] = m.AttType, ["att_name"] = m.AttName,
            }).ToArray()),
        });
    }

    IResult AiNew(UserRec me)
    {
        _aiConv[me.Id] = new();
        return Ok(new JsonObject());
    }

    /// Streams the answer as NDJSON: start (the stored question's id), deltas, done (the answer's id, new used).
    async Task<IResult> AiSend(HttpContext c, UserRec me, int modelId, string text, IFormFile? file, string name)
    {
        ModelRec model;
        AiRec ask;
        List<AiRec> conv;
        lock (_lock)
        {
            if (!me.AiEnabled) throw new Refusal(403, "你的账号暂未开通 AI 功能");
            model = _models.FirstOrDefault(m => m.Id == modelId) ?? throw new Refusal(400, "模型不存在");
            var attName = file == null ? "" : name.Length > 0 ? name : file.FileName;
            var image = file != null && ImageExt.Contains(Path.GetExtension(attName).TrimStart('.').ToLowerInvariant());
            if (image && !model.Vision) throw new Refusal(403, "当前模型不支持图片");
            if (text.Trim().Length == 0 && file == null) throw new Refusal(400, "请输入内容");
            if (me.AiLimit > 0 && Used(me) >= me.AiLimit)
                return Results.Json(new JsonObject { ["ok"] = false, ["code"] = "quota", ["error"] = "你的当日额度已用完" }, statusCode: 403);
            ask = new AiRec(++_nextId, "user", text, file == null ? "" : image ? "image" : "file", attName);
            conv = AiConv(me);
            conv.Add(ask);
        }
        // The answer is built only from the model name, the question text, and the attachment's
        // name and byte count. The attachment's contents are never read, so unlike a real model it
        // cannot answer from an image or file.
        var answer = EchoModel.Answer(model.Name, text, ask.AttName, file?.Length ?? 0);
        c.Response.ContentType = "application/x-ndjson";
        async Task Line(JsonObject o)
        {
            await c.Response.WriteAsync(o.ToJsonString() + "\n", c.RequestAborted);
            await c.Response.Body.FlushAsync(c.RequestAborted);
        }
        await Line(new JsonObject { ["t"] = "start", ["id"] = ask.Id });
        foreach (var piece in EchoModel.Pieces(answer))
        {
            // A fixed 10 ms pause between 12-character pieces sets the stream's pace, not the
            // speed of any model.
            await Task.Delay(10, c.RequestAborted);
            await Line(new JsonObject { ["t"] = "delta", ["x"] = piece });
        }
        AiRec reply;
        long used;
        lock (_lock)
        {
            reply = new AiRec(++_nextId, "assistant", answer, "", "");
            conv.Add(reply);
            used = _aiUsed[(me.Id, DateTime.Today)] = Used(me) + EchoModel.Tokens(text, answer);
        }
        await Line(new JsonObject { ["t"] = "done", ["id"] = reply.Id, ["used"] = used });
        return Results.Empty;
    }
}
