/*
 * Runs the jobs that follow login through `Api` against the local server: captcha and login,
 * session restore and logout, project files and permissions, APK uploads, chat and avatars. Server
 * refusals arrive as `IOException` with the server's message, an expired session as
 * `AuthException` and a removed item as `GoneException`. `Api.Token` is the one shared session.
 * `StandInServer.As` returns a user's token so that a test can later switch user by assigning it
 * back. `TempFile` writes upload payloads under `TestEnv.Home` so that uploads read real files.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZalvaRel.Tests;

/// The jobs after the login screen, through Api as the pages call it, against the stand-in server.
public class ServerJobTests
{
    /// <summary>
    /// Writes the bytes to a file under the test home folder and returns its path for upload calls.
    /// </summary>
    static string TempFile(string name, byte[] data)
    {
        var path = Path.Combine(TestEnv.Home, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task Login_boot_with_saved_token_and_logout()
    {
        var server = StandInServer.State;
        var (cid, png) = await Api.Captcha();
        // Bytes 1 to 3 of a PNG signature spell PNG.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
        var code = server.CaptchaCode(cid)!;
        // Picks a code that is guaranteed to differ from the real one.
        var wrongCode = await Assert.ThrowsAsync<IOException>(() => Api.Login("zhangsan", "zs123456", cid, code == "0000" ? "1111" : "0000"));
        Assert.Equal("验证码错误", wrongCode.Message);
        // A captcha is good for one try only.
        Assert.Equal("验证码错误", (await Assert.ThrowsAsync<IOException>(() => Api.Login("zhangsan", "zs123456", cid, code))).Message);
        (cid, _) = await Api.Captcha();
        var wrongPassword = await Assert.ThrowsAsync<IOException>(() => Api.Login("zhangsan", "nope", cid, server.CaptchaCode(cid)!));
        Assert.Equal("账号或密码错误", wrongPassword.Message);

        var user = await StandInServer.Login("zhangsan", "zs123456");
        Assert.Equal("张三", user.Display);
        Assert.Equal(new[] { "星火计划", "暗潮" }, user.Projects.Select(p => p.Name));
        // This account holds level 3 on apk and may start meetings.
        Assert.Equal(3, user.Perm("apk"));
        Assert.True(user.CanMeeting);

        // MainWindow.Boot: the saved token alone brings the user back.
        Assert.Equal(Api.Token, Settings.Token);
        var me = await Api.Me();
        Assert.Equal(user.Id, me.Id);
        Assert.Equal(user.Perms, me.Perms);

        string? lost = null;
        Action<string> onLost = m => lost = m;
        // The handler is removed in `finally`, so later tests do not keep writing into `lost`.
        Api.AuthLost += onLost;
        try
        {
            // After logout the saved token is invalid, so `Me` throws `AuthException` and
            // `AuthLost` receives the message.
            await Api.Logout();
            await Assert.ThrowsAsync<AuthException>(() => Api.Me());
        }
        finally { Api.AuthLost -= onLost; }
        Assert.Equal("登录已失效，请重新登录", lost);
    }

    [Fact]
    public async Task Project_files_upload_list_download_save_and_delete()
    {
        var user = await StandInServer.Login("zhangsan", "zs123456");
        // A random payload makes the byte comparisons after download and save catch any change.
        var data = RandomNumberGenerator.GetBytes(300_000);
        var progress = new List<double>();
        await Api.Upload(1, "plan", TempFile("up.bin", data), "设计稿.docx", "", "第一版", progress.Add);
        // The last reported progress is exactly 1.0.
        Assert.Equal(1.0, progress[^1]);

        var file = (await Api.Files(1, "plan")).First();
        // `Ext` comes from the display name given to `Upload`, not from the temporary file up.bin.
        Assert.Equal(("设计稿.docx", "docx", (long)data.Length, user.Id, "第一版"), (file.Name, file.Ext, file.Size, file.UploaderId, file.Intro));
        // `DownloadFile` returns the path of a cached copy, and `SaveToDownloads` writes it under
        // Downloads/ZalvaRel with the display name.
        var cached = await Api.DownloadFile(file);
        Assert.Equal(data, File.ReadAllBytes(cached));
        var saved = Api.SaveToDownloads(cached, file.Name);
        Assert.Equal(Path.Combine(TestEnv.Home, "Downloads", "ZalvaRel", "设计稿.docx"), saved);
        Assert.Equal(data, File.ReadAllBytes(saved));

        await Api.Delete(file.Id);
        Assert.DoesNotContain(await Api.Files(1, "plan"), f => f.Id == file.Id);
        // Deleting the same file again reports it as gone.
        await Assert.ThrowsAsync<GoneException>(() => Api.Delete(file.Id));
    }

    [Fact]
    public async Task Permission_levels_refuse_list_upload_and_delete()
    {
        var path = TempFile("perm.bin", new byte[] { 1, 2, 3 });
        // The owner's token is kept for the level 3 delete at the end.
        var (_, ownerToken) = await StandInServer.As("zhangsan", "zs123456");
        await Api.Upload(1, "art", path, "theirs.png", "", "", _ => { });
        var theirs = (await Api.Files(1, "art")).First(f => f.Name == "theirs.png");

        await StandInServer.Login("lisi", "ls123456");
        // lisi's levels in project 1 are 0 for source, 1 for plan and 2 for art, and lisi is not a
        // member of project 3.
        Assert.Equal("无权访问", (await Assert.ThrowsAsync<IOException>(() => Api.Files(1, "source"))).Message);          // level 0
        Assert.Equal("无上传权限", (await Assert.ThrowsAsync<IOException>(() => Api.Upload(1, "plan", path, "a.txt", "", "", _ => { }))).Message); // level 1
        Assert.Equal("你不是该项目的成员", (await Assert.ThrowsAsync<IOException>(() => Api.Files(3, "art"))).Message);
        await Api.Upload(1, "art", path, "mine.png", "", "", _ => { });                                                   // level 2
        var mine = (await Api.Files(1, "art")).First(f => f.Name == "mine.png");
        // Level 2 may delete its own files but not others' files.
        Assert.Equal("无删除权限", (await Assert.ThrowsAsync<IOException>(() => Api.Delete(theirs.Id))).Message);
        await Api.Delete(mine.Id);

        Api.Token = ownerToken;                                                                                          // level 3
        await Api.Delete(theirs.Id);
        Assert.DoesNotContain(await Api.Files(1, "art"), f => f.Name is "mine.png" or "theirs.png");
    }

    [Fact]
    public async Task Apk_needs_apk_name_and_version_and_shows_its_launcher_icon()
    {
        await StandInServer.Login("wangwu", "ww123456");
        // The first four bytes are the PNG signature, and the rest only make the icon recognisable
        // when compared.
        var icon = new byte[] { 0x89, 0x50, 0x4E, 0x47, 9, 9, 9 };
        var apk = new MemoryStream();
        // Builds a minimal APK archive with an empty manifest and a launcher icon. `leaveOpen`
        // keeps `apk` usable once the archive is disposed and finished, so `ToArray` gets the
        // complete zip.
        using (var zip = new ZipArchive(apk, ZipArchiveMode.Create, true))
        {
            zip.CreateEntry("AndroidManifest.xml").Open().Dispose();
            using var e = zip.CreateEntry("res/mipmap-xxhdpi/ic_launcher.png").Open();
            e.Write(icon);
        }
        var path = TempFile("game.apk", apk.ToArray());
        Assert.Equal("安装包模块只能上传 APK 文件", (await Assert.ThrowsAsync<IOException>(() => Api.Upload(1, "apk", path, "game.zip", "1.0", "", _ => { }))).Message);
        Assert.Equal("请填写版本号", (await Assert.ThrowsAsync<IOException>(() => Api.Upload(1, "apk", path, "game.apk", " ", "", _ => { }))).Message);
        await Api.Upload(1, "apk", path, "game.apk", "1.0.2", "首测", _ => { });

        var f = (await Api.Files(1, "apk")).First();
        Assert.True(f.IsApk && f.HasIcon);
        Assert.Equal("版本 1.0.2", f.VersionLine);
        using var http = new HttpClient();
        // The icon URL serves the packed icon byte for byte.
        Assert.Equal(icon, await http.GetByteArrayAsync(Api.IconUrl(f.Id)));
    }

    [Fact]
    public async Task Chat_conversations_send_history_poll_and_read()
    {
        var (me, myToken) = await StandInServer.As("zhangsan", "zs123456");
        // Poll 0 answers at once with a cursor. The second poll starts waiting from that cursor
        // before anything is sent, so it receives the messages as they arrive.
        var (_, cursor) = await Api.Poll(0, 20, default);   // ChatPoller's first call after login: at once
        var waiting = Api.Poll(cursor, 10, default);

        var (other, _) = await StandInServer.As("wangwu", "ww123456");
        // 31 texts plus one file make 32 messages, more than one history page of 30.
        for (var i = 0; i < 31; i++) await Api.Send($"u{me.Id}", "text", $"第{i}条", null, "", 0);
        var data = RandomNumberGenerator.GetBytes(5000);
        var sent = await Api.Send($"u{me.Id}", "file", "", TempFile("report.pdf", data), "报告.pdf", 0);
        Assert.Equal($"u{me.Id}", sent.Conv);
        var (arrived, last) = await waiting;
        Assert.Equal(($"u{other.Id}", "第0条"), (arrived[0].Conv, arrived[0].Content));
        Assert.True(last >= arrived[^1].Id);

        // Switches back to zhangsan to read the conversation wanted.
        Api.Token = myToken;
        var talk = (await Api.Conversations(1)).members.Single(m => m.UserId == other.Id);
        Assert.Equal((32, "[文件]", "王五"), (talk.Unread, talk.Preview, talk.Title));
        // Page 0 returns the newest 30 messages, oldest first. Passing `page[0].Id` then fetches
        // the two older ones.
        var page = await Api.History(talk.Key, 0);
        Assert.Equal(30, page.Count);
        Assert.Equal(("file", "报告.pdf", (long)data.Length), (page[^1].Type, page[^1].FName, page[^1].Size));
        var older = await Api.History(talk.Key, page[0].Id);
        Assert.Equal(new[] { "第0条", "第1条" }, older.Select(m => m.Content));
        Assert.Equal(data, File.ReadAllBytes(await Api.DownloadChat(page[^1])));

        await Api.ChatRead(talk.Key, page[^1].Id);
        await Api.ChatRead(talk.Key, page[0].Id);   // the read mark never moves back
        // Marking read up to the newest message clears all 32 unread messages.
        Assert.Equal(0, (await Api.Conversations(1)).members.Single(m => m.UserId == other.Id).Unread);

        // A user's own group message does not count as unread for that user.
        await Api.Send("g1", "text", "大家好", null, "", 0);
        var group = (await Api.Conversations(1)).group;
        Assert.Equal(("g1", "大家好", 0), (group.Key, group.Preview, group.Unread));
        // A conversation with oneself does not exist.
        Assert.Equal("会话不存在", (await Assert.ThrowsAsync<IOException>(() => Api.History($"u{me.Id}", 0))).Message);
    }

    [Fact]
    public async Task Avatar_upload_gives_a_new_version_and_its_image()
    {
        var before = await StandInServer.Login("lisi", "ls123456");
        var png = RandomNumberGenerator.GetBytes(2048);
        await Api.UploadAvatar(TempFile("face.png", png), _ => { });
        var after = await Api.Me();
        // Uploading an avatar changes `AvatarVer`, and `AvatarUrl` built from the new user serves
        // the uploaded bytes.
        Assert.NotEqual(before.AvatarVer, after.AvatarVer);
        using var http = new HttpClient();
        Assert.Equal(png, await http.GetByteArrayAsync(Api.AvatarUrl(after)));
    }
}
