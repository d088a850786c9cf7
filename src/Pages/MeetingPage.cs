/*
 * Hosts a web-based meeting screen in a WebView2 control and relays its messages to the app's API.
 * When the control loads, it joins a shared browser environment, serves local assets from a
 * virtual host and opens the meeting page. The page then sends commands: "ready" gets back an init
 * payload with the meeting id and the current user, "api" requests are forwarded and answered
 * under the same id, and "exit" leaves the meeting and raises Exited. Leave and Finish are each
 * guarded by a flag, so a later unload or repeated exit does not repeat the server calls or the
 * event.
 */
namespace ZalvaRel.Pages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Threading.Tasks;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.Web.WebView2.Core;

    public sealed class MeetingPage : UserControl
    {
        /// <summary>
        /// The environment task is cached in a static field, so every page reuses one user-data
        /// folder and one creation task.
        /// </summary>
        private static Task<CoreWebView2Environment> _env;

        private static Task<CoreWebView2Environment> Env()
        {
            if (_env == null)
                _env = CoreWebView2Environment.CreateWithOptionsAsync(
                    null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaRel", "WebView2"),
                    new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required" }).AsTask();
            return _env;
        }

        public event Action Exited;

        private readonly WebView2 _web = new WebView2();
        private readonly int _id;
        private bool _left, _finished;

        public MeetingPage(int meetingId)
        {
            _id = meetingId;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Content = _web;
            Loaded += async (_, _) => await Init();
            Unloaded += (_, _) => { Leave(false, false); try { _web.Close(); } catch { } };
        }

        private async Task Init()
        {
            try
            {
                await _web.EnsureCoreWebView2Async(await Env());
                var core = _web.CoreWebView2;
                // Every permission request from the page, such as camera or microphone, is granted
                // without prompting.
                core.PermissionRequested += (_, a) => a.State = CoreWebView2PermissionState.Allow;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                string dir = Path.Combine(AppContext.BaseDirectory, "Assets", "meeting");
                // This mapping lets the page load under an https origin while its files come from
                // the app's Assets/meeting folder.
                core.SetVirtualHostNameToFolderMapping("velrevex.local", dir, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += OnMessage;
                core.Navigate("https://velrevex.local/meeting.html");
            }
            catch (Exception ex)
            {
                AppState.Toast("无法启动会议组件（需要安装 Microsoft Edge WebView2 运行时）：" + ex.Message);
                Finish();
            }
        }

        private void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            JsonNode j;
            // Messages that are not valid JSON are dropped.
            try { j = JsonNode.Parse(args.WebMessageAsJson); }
            catch { return; }
            switch (J.S(j, "cmd"))
            {
                case "ready": SendInit(); break;
                // The task is not awaited, so several requests can run at once and their replies
                // can arrive out of order; the page matches each reply by its id.
                case "api": _ = HandleApi(j); break;
                // When "end" is true, MeetingEnd is called before MeetingLeave; when "skip" is
                // true, the page is marked as left and no server call is made.
                case "exit": Leave(J.B(j, "end"), J.B(j, "skip")); Finish(); break;
            }
        }

        private void Post(object o)
        {
            try { _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o)); }
            catch { }
        }

        private void SendInit()
        {
            var u = AppState.User;
            // The avatar URL keeps its __ID__ and __V__ placeholders as given.
            Post(new { t = "init", id = _id, me = new { id = u.Id, name = u.Display }, avatar = Api.MediaUrl("a=avatar&id=__ID__&v=__V__") });
        }

        private async Task HandleApi(JsonNode j)
        {
            int id = J.I(j, "id");
            Dictionary<string, string> form = null;
            if (j["form"] is JsonObject f)
                form = f.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "");
            int status;
            string body;
            try { (status, body) = await Api.Raw(J.S(j, "method"), J.S(j, "q"), form); }
            catch (Exception ex) { status = 0; body = JsonSerializer.Serialize(new { ok = false, error = "网络错误：" + ex.Message }); }
            Post(new { id, status, body });
        }

        private void Leave(bool end, bool skip)
        {
            if (_left) return;
            _left = true;
            if (skip) return;
            // Runs off the UI thread and ignores failures; MeetingLeave is attempted even if
            // MeetingEnd throws.
            _ = Task.Run(async () =>
            {
                try { if (end) await Api.MeetingEnd(_id); } catch { }
                try { await Api.MeetingLeave(_id); } catch { }
            });
        }

        private void Finish()
        {
            if (_finished) return;
            _finished = true;
            // Exited is raised at most once per page, whether startup failed or the page sent
            // exit.
            Exited?.Invoke();
        }
    }
}
