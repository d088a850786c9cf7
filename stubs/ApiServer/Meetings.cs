// Stand-in for the team server: meetings, and the relay of WebRTC signals between their members.
using System.Text.Json.Nodes;

namespace ApiServer;

public sealed partial class StandIn
{
    sealed class MeetingRec
    {
        public int Id, ProjectId, HostId;
        public string Title = "";
        public bool Ended;
        public readonly List<int> Members = new();
        public readonly List<(int Id, int From, int To, string Type, string Data)> Signals = new();
    }

    readonly List<MeetingRec> _meetings = new();

    /// A meeting of one of the caller's projects; 410 once it has ended.
    MeetingRec Meeting(UserRec me, int id)
    {
        var m = _meetings.FirstOrDefault(x => x.Id == id) ?? throw new Refusal(404, "会议不存在");
        Member(me, m.ProjectId);
        if (m.Ended) throw new Refusal(410, "会议已结束");
        return m;
    }

    IResult MeetingActive(UserRec me, int pid)
    {
        Member(me, pid);
        var m = _meetings.FirstOrDefault(x => x.ProjectId == pid && !x.Ended);
        return Ok(new JsonObject
        {
            ["meeting"] = m == null ? null : new JsonObject
            {
                ["id"] = m.Id, ["title"] = m.Title, ["host_name"] = _users[m.HostId].Name, ["count"] = m.Members.Count,
            },
        });
    }

    IResult MeetingStart(UserRec me, int pid, string title)
    {
        if (!me.CanMeeting) throw new Refusal(403, "你没有发起会议的权限");
        Member(me, pid);
        if (_meetings.Any(x => x.ProjectId == pid && !x.Ended)) throw new Refusal(409, "已有进行中的会议，请直接加入");
        var m = new MeetingRec { Id = ++_nextId, ProjectId = pid, HostId = me.Id, Title = title.Trim().Length > 0 ? title.Trim() : me.Name + "的会议" };
        _meetings.Add(m);
        Post(me, $"g{pid}", "meeting", new JsonObject { ["id"] = m.Id, ["title"] = m.Title }.ToJsonString(), "", 0, null);
        return Ok(new JsonObject { ["meeting"] = new JsonObject { ["id"] = m.Id } });
    }

    IResult MeetingJoin(UserRec me, int id)
    {
        var m = Meeting(me, id);
        if (!m.Members.Contains(me.Id)) m.Members.Add(me.Id);
        return Ok(new JsonObject
        {
            ["meeting"] = new JsonObject { ["id"] = m.Id, ["title"] = m.Title, ["host_id"] = m.HostId, ["host_name"] = _users[m.HostId].Name },
        });
    }

    IResult MeetingLeave(UserRec me, int id)
    {
        var m = Meeting(me, id);
        m.Members.Remove(me.Id);
        m.Signals.RemoveAll(s => s.To == me.Id);
        // The meeting ends when its last member leaves.
        if (m.Members.Count == 0) m.Ended = true;
        return Ok(new JsonObject());
    }

    IResult MeetingEnd(UserRec me, int id)
    {
        var m = Meeting(me, id);
        if (m.HostId != me.Id) throw new Refusal(403, "只有发起人可以结束会议");
        m.Ended = true;
        return Ok(new JsonObject());
    }

    IResult MeetingPoll(UserRec me, int id, int since)
    {
        var m = Meeting(me, id);
        var signals = m.Signals.Where(s => s.To == me.Id && s.Id > since).ToList();
        return Ok(new JsonObject
        {
            ["members"] = new JsonArray(m.Members.Select(uid => (JsonNode)new JsonObject
            {
                ["id"] = uid, ["name"] = _users[uid].Name, ["avatar_ver"] = _users[uid].AvatarVer,
            }).ToArray()),
            ["signals"] = new JsonArray(signals.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id, ["from"] = s.From, ["type"] = s.Type, ["data"] = s.Data,
            }).ToArray()),
            ["last"] = signals.Count > 0 ? signals[^1].Id : since,
        });
    }

    /// Queues an offer, answer or ICE candidate for one member, who takes it with meeting_poll.
    IResult MeetingSignal(UserRec me, int id, int to, string type, string data)
    {
        var m = Meeting(me, id);
        if (!m.Members.Contains(me.Id) || !m.Members.Contains(to)) throw new Refusal(404, "对方不在会议中");
        m.Signals.Add((++_nextId, me.Id, to, type, data));
        return Ok(new JsonObject());
    }
}
