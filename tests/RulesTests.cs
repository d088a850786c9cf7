/*
 * Checks the client's pure rules for formatting, lenient JSON reading, message previews,
 * conversation and file display, permissions and settings, with no server calls. `M` builds a
 * `Msg` whose only varying fields are type and content. The settings test writes through
 * `Settings` into the settings file under `TestEnv.Home` and then reads it back as raw text.
 */
using System.Text.Json.Nodes;

namespace ZalvaRel.Tests;

public class RulesTests
{
    /// <summary>
    /// Every field except type and content is fixed, so each preview depends on those two alone.
    /// </summary>
    static Msg M(string type, string content) => new(1, "g1", 2, "甲", "", "", type, content, "", 0, 0, "", 1, "P");

    [Fact]
    public void Fmt_sizes_tokens_and_short_times()
    {
        Assert.Equal("512 B", Fmt.Size(512));
        Assert.Equal("1.5 KB", Fmt.Size(1536));
        // Units stop at TB, so 2048 TB stays in TB with one decimal.
        Assert.Equal("2048.0 TB", Fmt.Size(2048L << 40));
        Assert.Equal("999", Fmt.Tokens(999));
        Assert.Equal("1.5K", Fmt.Tokens(1500));
        Assert.Equal("2.5M", Fmt.Tokens(2500000));
        // A timestamp from today shortens to the time alone, one from another day keeps month and
        // day, and an already short string comes back unchanged.
        Assert.Equal("09:30", Fmt.ShortTime(DateTime.Now.ToString("yyyy-MM-dd") + " 09:30:00"));
        Assert.Equal("03-04 05:06", Fmt.ShortTime("2020-03-04 05:06:07"));
        Assert.Equal("05:06", Fmt.ShortTime("05:06"));
        Assert.Equal("a_b", Fmt.SafeName("a/b"));
    }

    [Fact]
    public void J_reads_numbers_strings_and_booleans_leniently()
    {
        // Numbers appear as strings and booleans as 1, "TRUE" and "yes" to show what the reader
        // accepts.
        var j = JsonNode.Parse("""{"n":"12","m":7,"big":12345678901,"t":1,"u":"TRUE","f":"yes","s":"x","bad":"1a","arr":[{"id":1},null]}""")!;
        Assert.Equal(12, j.I("n"));
        Assert.Equal(7, j.I("m"));
        Assert.Equal(12345678901L, j.L("big"));
        // An unparsable number gives 0, the same as a missing key.
        Assert.Equal(0, j.I("bad"));
        Assert.Equal(0, j.I("missing"));
        Assert.True(j.B("t"));
        Assert.True(j.B("u"));
        // "1" and "TRUE" read as true, while "yes" reads as false.
        Assert.False(j.B("f"));
        Assert.Equal("", j.S("missing"));
        // The null element is dropped, leaving one entry, and a non-array value gives an empty
        // list.
        Assert.Single(j.Arr("arr"));
        Assert.Empty(j.Arr("s"));
        Assert.Equal("", JsonNode.Parse("[1]")!.S("x"));
    }

    [Fact]
    public void Msg_preview_and_meeting_card()
    {
        Assert.Equal("[图片]", M("image", "x").Preview);
        // Text previews are cut to 60 characters.
        Assert.Equal(new string('字', 60), M("text", new string('字', 70)).Preview);
        var card = M("meeting", """{"id":5,"title":"周会"}""");
        Assert.Equal(5, card.MeetingId);
        Assert.Equal("周会", card.MeetingTitle);
        Assert.Equal("[会议] 周会", card.Preview);
        // Content that is not JSON gives meeting id 0 and an empty title, so the preview keeps
        // only the prefix.
        var broken = M("meeting", "not json");
        Assert.Equal(0, broken.MeetingId);
        Assert.Equal("[会议] ", broken.Preview);
    }

    [Fact]
    public void ConvItem_group_key_unread_and_initial()
    {
        // A key starting with g marks a group, and an unread count over 99 shows as 99+.
        var g = new ConvItem { Key = "g3", Unread = 150 };
        Assert.True(g.IsGroup);
        Assert.Equal("99+", g.UnreadText);
        Assert.Equal("群", g.Initial);
        var u = new ConvItem { Key = "u5", Title = "李四", Unread = 0 };
        Assert.False(u.IsGroup);
        Assert.Equal("0", u.UnreadText);
        Assert.Equal(Microsoft.UI.Xaml.Visibility.Collapsed, u.UnreadVis);
        Assert.Equal("李", u.Initial);
    }

    [Fact]
    public void FileItem_title_and_user_permission_rules()
    {
        // Only the last extension is stripped, and a name without one is kept whole.
        Assert.Equal("a.b", new FileItem { Name = "a.b.zip" }.Title);
        Assert.Equal("README", new FileItem { Name = "README" }.Title);
        Assert.Equal("未知 · 甲 · d", new FileItem { Uploader = "甲", Date = "d" }.Line);
        // The permission map has art at level 2, so a module missing from it, such as apk, reads
        // as 0.
        var u = new User(1, "u", "", "", "", "", "", new(), new() { ["art"] = 2 }, false);
        Assert.Equal(2, u.Perm("art"));
        Assert.Equal(0, u.Perm("apk"));
        Assert.Equal("u", u.Display);
        // Known category keys map to their display names, and unknown keys pass through.
        Assert.Equal("策划", Cats.Name("plan"));
        Assert.Equal("other", Cats.Name("other"));
    }

    [Fact]
    public void Settings_keep_values_per_user_in_the_settings_file()
    {
        Settings.SetLastProject(101, 7);
        Settings.SetLastProject(102, 9);
        Settings.SetAiModel(101, 3);
        Assert.Equal(7, Settings.LastProject(101));
        Assert.Equal(9, Settings.LastProject(102));
        // A user with nothing saved reads 0.
        Assert.Equal(0, Settings.LastProject(103));
        Assert.Equal(3, Settings.AiModel(101));
        Assert.Equal(0, Settings.AiModel(102));
        Assert.Equal(Settings.DeviceId, Settings.DeviceId);
        var file = File.ReadAllText(Path.Combine(TestEnv.Home, "ZalvaRel", "settings.json"));
        // Values are stored as strings under keys that end in the user id.
        Assert.Contains("\"last_project_102\":\"9\"", file);
    }
}
