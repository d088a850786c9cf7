/*
 * Shows the files of one category in the current project, with actions gated by the user's
 * permission level for that category. LoadAsync fills the list, showing an empty-state message or
 * an error with a retry button, and runs again after a successful submit or delete. Clicking an
 * image or video opens a preview from its URL, while other files are downloaded under a progress
 * overlay and then opened. A right-click menu offers saving to Downloads or deleting, and both
 * download paths share the bottom busy overlay.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using System;
using System.Collections.Generic;

namespace ZalvaRel.Pages;

public sealed partial class ModulePage : Page
{
    private readonly string _cat;
    private readonly User _user = AppState.User;
    private readonly Project _project = AppState.Project;
    /// <summary>
    /// Recomputed from _user.Perm on every read; 2 or more allows adding, 3 or more allows deleting
    /// any file.
    /// </summary>
    private int Level => _user.Perm(_cat);

    public event Action? BackRequested;

    public ModulePage(string cat)
    {
        _cat = cat;
        InitializeComponent();
        Title.Text = Cats.Name(cat);
        // Evaluated once at construction, so the button does not follow later permission changes.
        AddBtn.Visibility = Level >= 2 ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Level 2 may delete only its own uploads, so a file with another UploaderId gives false;
    /// below 2 nothing is deletable.
    /// </summary>
    private bool CanDelete(FileItem f) => Level >= 3 || (Level == 2 && f.UploaderId == _user.Id);

    private void Back_Click(object s, RoutedEventArgs e) => BackRequested?.Invoke();
    private async void Retry_Click(object s, RoutedEventArgs e) => await LoadAsync();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        LoadingRing.IsActive = true; LoadingRing.Visibility = Visibility.Visible; MsgBox.Visibility = Visibility.Collapsed;
        try
        {
            var files = await Api.Files(_project.Id, _cat);
            List.ItemsSource = files;
            // An empty list gets a message without the retry button, unlike a load error.
            if (files.Count == 0) ShowMsg("暂无文件", false);
        }
        catch (Exception ex) { List.ItemsSource = null; ShowMsg(string.IsNullOrEmpty(ex.Message) ? "加载失败" : ex.Message, true); }
        // Runs after both success and caught failure, so the ring is always hidden when loading
        // ends.
        LoadingRing.IsActive = false; LoadingRing.Visibility = Visibility.Collapsed;
    }

    private void ShowMsg(string str, bool retry) { MsgText.Text = str; RetryBtn.Visibility = retry ? Visibility.Visible : Visibility.Collapsed; MsgBox.Visibility = Visibility.Visible; }

    // ── 底部加载遮罩 ──
    private void BusyShow(string text, double? p)
    {
        Busy.Visibility = Visibility.Visible;
        BusyText.Text = text;
        BusyRing.IsIndeterminate = p == null;
        // p is a 0–1 fraction scaled to percent; 0.456 sets Value 45.6 and text "45%" because the
        // int cast truncates. A null p instead makes the ring indeterminate with blank text.
        if (p != null) { BusyRing.Minimum = 0; BusyRing.Maximum = 100; BusyRing.Value = p.Value * 100; BusyPct.Text = ((int)(p.Value * 100)) + "%"; }
        else BusyPct.Text = "";
    }
    private void BusyHide() => Busy.Visibility = Visibility.Collapsed;

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SubmitDialog(_user, _project, _cat) { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
        if (dlg.Submitted) await LoadAsync();
    }

    // ── 点击文件 ──
    private async void List_ItemClick(object s, ItemClickEventArgs e)
    {
        var f = (FileItem)e.ClickedItem;
        var ext = f.Ext.ToLowerInvariant();
        // Media is previewed from its URL instead of being downloaded first.
        if (Fmt.ImgExt.Contains(ext) || Fmt.VidExt.Contains(ext))
        {
            await MediaPreview.Show(XamlRoot, Api.FileUrl(f.Id), Fmt.ImgExt.Contains(ext));
            return;
        }
        BusyShow(ext == "apk" ? "正在下载安装包…" : "正在下载…", 0);
        try
        {
            // Progress is marshalled through DispatcherQueue so BusyShow updates controls on the
            // UI thread; the first update replaces the installer-specific text.
            var path = await Api.DownloadFile(f, p => DispatcherQueue.TryEnqueue(() => BusyShow("正在下载…", p)));
            // The copy in Downloads, not the original download path, is what gets opened.
            if (ext == "apk") path = Api.SaveToDownloads(path, f.Name);   // 默认保存到「下载」
            BusyHide();
            await Opener.Open(path, ext);
        }
        catch (Exception ex) { BusyHide(); AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "下载失败" : ex.Message); }
    }

    // ── 右键菜单 ──
    private void List_RightTapped(object s, RightTappedRoutedEventArgs e)
    {
        // Taps outside an item have no FileItem as DataContext, so no menu appears.
        var f = ((e.OriginalSource as FrameworkElement)?.DataContext) as FileItem;
        if (f == null) return;
        var flyout = new MenuFlyout();
        var dl = new MenuFlyoutItem { Text = "下载", Icon = new FontIcon { Glyph = "\uE896" } };
        dl.Click += async (_, _) => await DownloadToFolder(f);
        var del = new MenuFlyoutItem { Text = "删除", Icon = new FontIcon { Glyph = "\uE74D" } };
        del.Click += async (_, _) => await DeleteFile(f);
        flyout.Items.Add(dl);
        flyout.Items.Add(del);
        flyout.ShowAt((FrameworkElement)e.OriginalSource, e.GetPosition((FrameworkElement)e.OriginalSource));
    }

    private async System.Threading.Tasks.Task DownloadToFolder(FileItem f)
    {
        BusyShow("正在下载…", 0);
        try
        {
            var p = await Api.DownloadFile(f, x => DispatcherQueue.TryEnqueue(() => BusyShow("正在下载…", x)));
            BusyShow("正在保存…", null);
            // Saving runs on the thread pool so the UI stays responsive while "saving" is shown.
            var dest = await System.Threading.Tasks.Task.Run(() => Api.SaveToDownloads(p, f.Name));
            AppState.Toast("已保存到 " + dest);
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "下载失败" : ex.Message); }
        BusyHide();
    }

    private async System.Threading.Tasks.Task DeleteFile(FileItem f)
    {
        // Permission is checked before confirming, so unauthorized users never see the dialog.
        if (!CanDelete(f)) { AppState.Toast("无删除权限"); return; }
        if (!await Dlg.Confirm("删除文件", "确定删除「" + f.Name + "」吗？此操作不可恢复。", "删除", false)) return;
        try
        {
            await Api.Delete(f.Id);
            AppState.Toast("已删除");
            await LoadAsync();
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "删除失败" : ex.Message); }
    }
}
