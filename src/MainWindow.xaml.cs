/*
 * Hosts a single frame and switches it between login, project selection and the main shell,
 * keeping the signed-in user and current project in app state. Boot checks a stored token with the
 * server. AfterLogin starts chat polling and picks a project. Reset clears the token, polling, AI
 * store and state, then returns to login. A shared timer closes the toast bar three seconds after
 * the latest message, and an auth-lost event from Api triggers the same reset.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using ZalvaRel.Pages;
using Windows.Foundation;
using Windows.Graphics;

namespace ZalvaRel;

/// <summary>主窗口：承载登录、项目选择与主界面，并显示提示条。</summary>
public sealed partial class MainWindow : Window
{
    private readonly DispatcherQueueTimer _toastTimer;

    public MainWindow()
    {
        InitializeComponent();
        Title = "逆篝工作台";
        try
        {
            AppWindow.Resize(new SizeInt32(1200, 780));
            AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        }
        catch
        {
        }

        _toastTimer = DispatcherQueue.CreateTimer();
        _toastTimer.Interval = TimeSpan.FromSeconds(3);
        _toastTimer.Tick += (_, _) =>
        {
            ToastBar.IsOpen = false;
            _toastTimer.Stop();
        };
        // Only Deactivated counts as hidden; both code and pointer activation count as visible.
        Activated += (_, e) => AppState.Visible = e.WindowActivationState != WindowActivationState.Deactivated;
        Closed += (_, _) =>
        {
            ChatPoller.Stop();
            try { Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Unregister(); } catch { }
        };
        Api.AuthLost += msg => DispatcherQueue.TryEnqueue(() =>
        {
            // The null check ignores an auth-lost signal that arrives once already signed out, so
            // there is no repeat reset or toast.
            if (AppState.User != null)
            {
                Reset();
                ShowToast(msg);
            }
        });
    }

    public void ShowToast(string msg)
    {
        ToastBar.Message = msg;
        ToastBar.IsOpen = true;
        // Stopping before starting restarts the countdown, so a second toast shown 2 s after the
        // first stays open a full 3 s more.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    public async void Boot()
    {
        if (Api.Token.Length == 0)
        {
            ShowLogin();
            return;
        }

        try
        {
            AfterLogin(await Api.Me());
        }
        catch (AuthException e)
        {
            // Clearing the token sends the next Boot straight to login instead of retrying the
            // rejected token.
            Api.Token = "";
            ShowLogin();
            ShowToast(string.IsNullOrEmpty(e.Message) ? "登录已失效，请重新登录" : e.Message);
        }
        catch (Exception e)
        {
            ShowLogin();
            ShowToast("无法连接服务器：" + e.Message);
        }
    }

    public void ShowLogin() => MainFrame.Content = new LoginPage();

    public void ShowProjectSelect() => MainFrame.Content = new ProjectSelectPage();

    public void ShowShell() => MainFrame.Content = new ShellPage();

    public void AfterLogin(User u)
    {
        AppState.User = u;
        AppState.Project = null;
        ChatPoller.Start();
        var last = Settings.LastProject(u.Id);
        // Example: if saved project 7 is in the user's list, enter 7. If it is not there and the
        // user has exactly one project, enter that one. Otherwise show the picker.
        Project pick = u.Projects.FirstOrDefault(p => p.Id == last) ?? (u.Projects.Count == 1 ? u.Projects[0] : null);
        if (pick != null) EnterProject(pick);
        else ShowProjectSelect();
    }

    public void EnterProject(Project p)
    {
        if (AppState.User != null) Settings.SetLastProject(AppState.User.Id, p.Id);
        AppState.Project = p;
        ShowShell();
    }

    public void SwitchProject()
    {
        AppState.Project = null;
        ShowProjectSelect();
    }

    public async void Logout()
    {
        // Server errors are swallowed, so local sign-out still happens when the server is
        // unreachable.
        try { await Api.Logout(); } catch { }
        Reset();
    }

    private void Reset()
    {
        Api.Token = "";
        ChatPoller.Stop();
        AiStore.Reset();
        AppState.User = null;
        AppState.Project = null;
        ShowLogin();
    }
}
