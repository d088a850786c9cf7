using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;

namespace ZalvaRel.Pages;

public sealed partial class MinePage : Page
{
    public MinePage()
    {
        InitializeComponent();
        // Builds an absolute file URI from the app's install directory, so the logo loads
        // regardless of the current working directory.
        CardLogo.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "logo_card.png")));
        Render();
    }

    /// <summary>
    /// Appends one stacked row to Info: a small muted label above a larger, wrapping value, in call
    /// order.
    /// </summary>
    private void Line(string label, string value)
    {
        var row = new StackPanel();
        row.Children.Add(new TextBlock { Text = label, FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["InkSoftBrush"] });
        row.Children.Add(new TextBlock { Text = value, FontSize = 17, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = (Brush)Application.Current.Resources["InkBrush"], TextWrapping = TextWrapping.Wrap });
        Info.Children.Add(row);
    }

    private void Render()
    {
        var u = AppState.User;
        // Render runs again after an avatar upload, so clearing first keeps rows from duplicating.
        Info.Children.Clear();
        Line("名字", u.Display);
        Line("工作室", string.IsNullOrWhiteSpace(u.Studio) ? "示例团队" : u.Studio);
        // An empty project list shows a placeholder; otherwise names are joined by the ideographic
        // comma, e.g. two projects become one line.
        Line("参加的项目", u.Projects.Count == 0 ? "暂无" : string.Join("、", u.Projects.Select(p => p.Name)));
        Line("职位", string.IsNullOrWhiteSpace(u.Position) ? "未设置" : u.Position);
        Line("电话号码", string.IsNullOrWhiteSpace(u.Phone) ? "未设置" : u.Phone);

        // A non-empty avatar version selects the server image; otherwise the first character of
        // the display name is shown instead.
        if (u.AvatarVer.Length > 0)
        {
            AvatarImg.Source = new BitmapImage(new Uri(Api.AvatarUrl(u)));
            AvatarText.Text = "";
        }
        else
        {
            AvatarImg.Source = null;
            AvatarText.Text = u.Display[..1];
        }
    }

    private async void Avatar_Click(object sender, RoutedEventArgs e)
    {
        var file = await Pick.File(".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif");
        // Null means nothing was picked; returning here keeps the busy overlay hidden.
        if (file == null) return;
        AvatarBusy.Visibility = Visibility.Visible;
        AvatarRing.IsIndeterminate = true;
        try
        {
            var (temp, _) = await Pick.ToCache(file);
            // The ring spins while the file is copied, then shows upload progress; a fraction like
            // 0.42 becomes 42.
            AvatarRing.IsIndeterminate = false;
            await Api.UploadAvatar(temp, p => DispatcherQueue.TryEnqueue(() => AvatarRing.Value = p * 100));
            // Refetching the user picks up the new avatar version, so Render builds the new image
            // URL.
            AppState.User = await Api.Me();
            Render();
            AppState.Toast("头像已更新");
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "头像上传失败" : ex.Message); }
        // Runs after success and after a caught failure, so the overlay is always hidden.
        AvatarBusy.Visibility = Visibility.Collapsed;
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (await Dlg.Confirm("退出登录", "确定要退出当前账号吗？", "退出", false))
            AppState.Window.Logout();
    }
}
