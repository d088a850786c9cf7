/*
 * Starts the client: the ZALVAREL_SERVER environment variable can override the API base address,
 * and the main window is created and stored in app state. Notification clicks are then hooked so
 * that a click brings the window forward and opens the named conversation or meeting. Window
 * activation and the stored-login check in Boot run whether or not notification registration
 * succeeds.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Microsoft.Windows.AppNotifications;

namespace ZalvaRel;

/// <summary>逆篝工作台 WinUI 客户端。</summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // An unset variable keeps the existing default, but an empty value still replaces it,
        // since ?? only reacts to null.
        Api.BaseUrl = Environment.GetEnvironmentVariable("ZALVAREL_SERVER") ?? Api.BaseUrl;
        var w = new MainWindow();
        AppState.Window = w;
        try
        {
            AppNotificationManager.Default.NotificationInvoked += (_, e) =>
            {
                var a = e.Arguments;
                a.TryGetValue("project", out var pv);
                // A missing or non-numeric value leaves the id at 0, and a meeting id of 0 skips
                // the join step.
                int.TryParse(pv, out var pid);
                a.TryGetValue("conv", out var conv);
                conv ??= "";
                a.TryGetValue("meeting", out var mv);
                int.TryParse(mv, out var mid);
                // The handler may run off the UI thread, so all window work is queued onto the
                // window's dispatcher.
                w.DispatcherQueue.TryEnqueue(() =>
                {
                    w.Activate();
                    if (conv.Length > 0) AppState.OpenConv(conv, pid);
                    if (mid > 0) AppState.JoinMeeting(mid);
                });
            };
            AppNotificationManager.Default.Register();
        }
        catch
        {
        }

        w.Activate();
        w.Boot();
    }
}
