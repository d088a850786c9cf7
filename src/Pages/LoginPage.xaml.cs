/*
 * Signs the user in with account, password and captcha. A captcha is fetched when the page loads,
 * and its id is kept so the login request can pair it with the typed code. Success hands the
 * returned user to the main window; failure clears the code and fetches a fresh captcha.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace ZalvaRel.Pages;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Id of the captcha currently shown; empty until the first fetch succeeds.
    /// </summary>
    private string _cid = "";
    private bool _busy;

    public LoginPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshCaptcha();
    }

    private async System.Threading.Tasks.Task RefreshCaptcha()
    {
        try
        {
            var (cid, png) = await Api.Captcha();
            _cid = cid;
            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            using var ms = new InMemoryRandomAccessStream();
            await ms.WriteAsync(png.AsBuffer());
            // Rewind after writing, or SetSourceAsync would read from the end of the stream.
            ms.Seek(0);
            await bmp.SetSourceAsync(ms);
            CaptchaImg.Source = bmp;
            CaptchaHint.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { AppState.Toast("验证码加载失败：" + ex.Message); }
    }

    private async void Captcha_Click(object sender, RoutedEventArgs e) => await RefreshCaptcha();

    private void Field_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter) Login_Click(sender, e);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second request while one is pending, such as Enter pressed during a
        // login.
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(Account.Text) || Pwd.Password.Length == 0 || string.IsNullOrWhiteSpace(Code.Text))
        { AppState.Toast("请填写账号、密码和验证码"); return; }

        _busy = true; LoginBtn.Content = "登录中…"; LoginBtn.IsEnabled = false;
        try
        {
            var u = await Api.Login(Account.Text.Trim(), Pwd.Password, _cid, Code.Text.Trim());
            AppState.Window.AfterLogin(u);
        }
        catch (Exception ex)
        {
            AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "登录失败" : ex.Message);
            Code.Text = "";
            await RefreshCaptcha();
        }
        // Reached after both success and failure, so the button is re-enabled either way.
        _busy = false; LoginBtn.Content = "登录"; LoginBtn.IsEnabled = true;
    }
}
