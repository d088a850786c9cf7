/*
 * Exercises the AI assistant and meeting calls end to end against a local server that
 * `StandInServer` starts. `Ask` collects every streamed event of one AI request into a list, and
 * the tests check the event order (start, several deltas, done), the quota, permission and model
 * refusals, and how `AiStore` restores the saved model and pages the history. The meeting test
 * switches `Api.Token` between two logged-in users. That way one test drives the raw join, signal
 * and poll form calls as host and guest, then ends the meeting. The tests that use `AiStore` call
 * `AiStore.Reset` because it is static.
 */
using System.Text.Json.Nodes;

namespace ZalvaRel.Tests;

/// The AI assistant and meetings, through AiStore and Api as the pages call them, against the stand-in.
public class AiMeetingJobTests
{
    /// <summary>
    /// Sends one prompt with no image, file name or upload progress and collects each streamed JSON
    /// event through `events.Add`. The list is complete once `AiSend` returns. The model defaults
    /// to 1, which the next test shows refuses images.
    /// </summary>
    static async Task<List<JsonNode>> Ask(string text, int model = 1)
    {
        var events = new List<JsonNode>();
        await Api.AiSend(model, text, null, null, null, events.Add, default);
        return events;
    }

    [Fact]
    public async Task Ai_store_restores_model_streams_answers_and_pages_history()
    {
        var user = await StandInServer.Login("zhangsan", "zs123456");
        await Api.AiNew();
        Assert.Empty(await Api.AiHistory(0));

        // `Used` is read before asking so that the `used` value in the done event can be shown to
        // have grown.
        var before = (await Api.AiInfoGet()).Used;
        var events = await Ask("怎么打包 APK？");
        Assert.Equal("start", J.S(events[0], "t"));
        Assert.True(events.Count(e => J.S(e, "t") == "delta") > 1);
        var answer = string.Concat(events.Where(e => J.S(e, "t") == "delta").Select(e => J.S(e, "x")));
        // The answer echoes the question, so the joined deltas must contain it.
        Assert.Contains("怎么打包 APK？", answer);
        var done = events[^1];
        Assert.Equal("done", J.S(done, "t"));
        Assert.True(J.L(done, "used") > before);
        // Fifteen more questions make 16 exchanges, that is 32 stored messages, which is more than
        // the first history page of 30.
        for (var i = 1; i < 16; i++) await Ask($"第{i}问");

        // Model 2 is saved first, so `Ensure` must restore the saved choice rather than a default.
        Settings.SetAiModel(user.Id, 2);
        var errors = new List<string>();
        await AiStore.Ensure(user.Id, errors.Add);
        Assert.Empty(errors);
        Assert.Equal(2, AiStore.ModelId);
        Assert.True(AiStore.Info.Enabled);
        // `Ensure` loads the newest 30 messages and `LoadMore` fetches the last 2. After that
        // `Msgs[0]` is the oldest message, the first question.
        Assert.Equal(30, AiStore.Msgs.Count);
        Assert.True(AiStore.HasMore);
        await AiStore.LoadMore();
        Assert.Equal(32, AiStore.Msgs.Count);
        Assert.False(AiStore.HasMore);
        Assert.Equal(("user", "怎么打包 APK？"), (AiStore.Msgs[0].Role, AiStore.Msgs[0].Content));
        // The stored answer equals the concatenation of the streamed deltas.
        Assert.Equal(answer, AiStore.Msgs[1].Content);
        // Clears the static store so later tests start fresh.
        AiStore.Reset();
    }

    [Fact]
    public async Task Ai_refuses_over_quota_when_not_enabled_and_images_to_a_text_model()
    {
        var user = await StandInServer.Login("lisi", "ls123456");
        var image = Path.Combine(TestEnv.Home, "shot.png");
        // The file content is arbitrary, yet model 2 still answers through to a done event.
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
        var blind = await Assert.ThrowsAsync<IOException>(() => Api.AiSend(1, "看图", image, "shot.png", _ => { }, _ => { }, default));
        Assert.Equal("当前模型不支持图片", blind.Message);
        var seen = new List<JsonNode>();
        await Api.AiSend(2, "看图", image, "shot.png", _ => { }, seen.Add, default);
        Assert.Equal("done", J.S(seen[^1], "t"));

        QuotaException? quota = null;
        // Sends up to 10 long questions until one throws `QuotaException`. On success
        // `Record.ExceptionAsync` returns null, so the loop keeps asking.
        for (var i = 0; i < 10 && quota == null; i++)
            quota = await Record.ExceptionAsync(() => Ask(new string('问', 100))) as QuotaException;
        Assert.NotNull(quota);
        var info = await Api.AiInfoGet();
        // After the refusal, `Used` has reached `Limit`.
        Assert.True(info.Used >= info.Limit);

        // The saved model is not offered: the store falls back to the first one.
        Settings.SetAiModel(user.Id, 99);
        await AiStore.Ensure(user.Id, _ => { });
        Assert.Equal(1, AiStore.ModelId);
        AiStore.Reset();

        // This account has AI disabled, so asking fails with a plain `IOException` carrying the
        // server message rather than `QuotaException`.
        await StandInServer.Login("wangwu", "ww123456");
        Assert.False((await Api.AiInfoGet()).Enabled);
        Assert.Equal("你的账号暂未开通 AI 功能", (await Assert.ThrowsAsync<IOException>(() => Ask("你好"))).Message);
    }

    [Fact]
    public async Task Meeting_start_card_join_signal_and_end()
    {
        var (guest, guestToken) = await StandInServer.As("lisi", "ls123456");
        // `As` left lisi's token in `Api.Token`, and lisi lacks the meeting permission.
        Assert.Equal("你没有发起会议的权限", (await Assert.ThrowsAsync<IOException>(() => Api.MeetingStart(2, ""))).Message);
        var (host, hostToken) = await StandInServer.As("zhangsan", "zs123456");
        // An empty title makes the server name the meeting after the host, for example 张三的会议.
        var id = await Api.MeetingStart(2, "");
        var active = await Api.MeetingActive(2);
        Assert.Equal((id, "张三的会议", "张三"), (active!.Id, active.Title, active.HostName));
        // Starting a meeting posts a meeting card as the newest message in group g2.
        var card = (await Api.History("g2", 0)).Last();
        Assert.Equal(("meeting", id, "张三的会议"), (card.Type, card.MeetingId, card.MeetingTitle));
        // A second start in the same group is refused while one is active.
        Assert.Equal("已有进行中的会议，请直接加入", (await Assert.ThrowsAsync<IOException>(() => Api.MeetingStart(2, "再来"))).Message);

        // What meeting.html sends through MeetingPage's bridge.
        Dictionary<string, string> Form(params (string, string)[] kv) => kv.ToDictionary(x => x.Item1, x => x.Item2);
        // `Raw` uses the current `Api.Token`, so reassigning the token switches user without a new
        // login; host and then guest join.
        Assert.Equal(200, (await Api.Raw("POST", "a=meeting_join", Form(("id", $"{id}")))).Status);
        Api.Token = guestToken;
        Assert.Equal(200, (await Api.Raw("POST", "a=meeting_join", Form(("id", $"{id}")))).Status);
        Api.Token = hostToken;
        // The host sends an offer addressed to `guest.Id`.
        Assert.Equal(200, (await Api.Raw("POST", "a=meeting_signal", Form(("id", $"{id}"), ("to", $"{guest.Id}"), ("type", "offer"), ("data", "sdp-1")))).Status);
        Api.Token = guestToken;
        var poll = JsonNode.Parse((await Api.Raw("GET", $"a=meeting_poll&id={id}&since=0", null)).Body)!;
        // Members come back in join order, host first.
        Assert.Equal(new[] { host.Id, guest.Id }, J.Arr(poll, "members").Select(m => J.I(m, "id")));
        var signal = J.Arr(poll, "signals").Single();
        Assert.Equal((host.Id, "offer", "sdp-1"), (J.I(signal, "from"), J.S(signal, "type"), J.S(signal, "data")));
        // Polling again from `last` returns no signals, so a signal is delivered once per cursor.
        Assert.Empty(J.Arr(JsonNode.Parse((await Api.Raw("GET", $"a=meeting_poll&id={id}&since={J.I(poll, "last")}", null)).Body)!, "signals"));

        // The guest's token is still set, so ending is refused.
        Assert.Equal("只有发起人可以结束会议", (await Assert.ThrowsAsync<IOException>(() => Api.MeetingEnd(id))).Message);
        Api.Token = hostToken;
        await Api.MeetingEnd(id);
        Assert.Null(await Api.MeetingActive(2));
        // Once ended, polling answers 410, and `MeetingLeave` turns that status into
        // `GoneException`.
        Assert.Equal(410, (await Api.Raw("GET", $"a=meeting_poll&id={id}&since=0", null)).Status);
        await Assert.ThrowsAsync<GoneException>(() => Api.MeetingLeave(id));
    }
}
