/*
 * A WinUI dialog that uploads one file into a project under a category. The user picks a category
 * they may write to, or is given a fixed one, then picks a file, which is copied into a local
 * cache. Pressing submit uploads that cached copy and shows progress. While the upload runs,
 * `_busy` locks the pickers and blocks closing. The cached copy is deleted when it is replaced,
 * when the category changes, or when the dialog closes. Callers read `Submitted` after the dialog
 * closes to learn whether the upload succeeded.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

namespace ZalvaRel.Pages;

public sealed class SubmitDialog : ContentDialog
{
    private readonly User _user;
    private readonly Project _project;
    private readonly string? _fixedCat;
    private readonly RadioButtons _cats = new() { MaxColumns = 5 };
    private readonly Button _pickBtn = new() { Content = "选择文件", HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(14) };
    private readonly TextBox _version = new() { Header = "版本号（必填）" };
    private readonly TextBox _intro = new() { Header = "简介", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70 };
    private readonly StackPanel _apkBox = new() { Spacing = 10, Visibility = Visibility.Collapsed };
    private readonly StackPanel _progBox = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
    private readonly ProgressRing _ring = new() { Width = 44, Height = 44, Minimum = 0, Maximum = 100 };
    private readonly TextBlock _pct = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Key of the current category. It is empty when no category is permitted, and `OnSubmit` then
    /// rejects the submit.
    /// </summary>
    private string _cat;
    private string? _path;
    private string _fname = "";
    /// <summary>
    /// True only while an upload is in flight. The pick handler, category changes, the Closing
    /// handler and repeat submits all check it.
    /// </summary>
    private bool _busy;
    public bool Submitted { get; private set; }

    public SubmitDialog(User user, Project project, string? fixedCat = null)
    {
        _user = user; _project = project; _fixedCat = fixedCat;
        // Only categories where the user's permission level is 2 or higher are offered.
        var canCats = Cats.All.Where(c => user.Perm(c.k) >= 2).ToList();
        // If nothing passes the filter, `FirstOrDefault` yields a default element whose key is
        // null, so this falls back to "".
        _cat = fixedCat ?? canCats.FirstOrDefault().k ?? "";

        Title = "提交内容"; PrimaryButtonText = "提交"; CloseButtonText = "取消";
        DefaultButton = ContentDialogButton.Primary; MinWidth = 420;

        var p = new StackPanel { Spacing = 12, Width = 400 };
        if (fixedCat == null)
        {
            foreach (var (key, name) in canCats) _cats.Items.Add(new RadioButton { Content = name, Tag = key });
            _cats.SelectedIndex = 0;
            // Switching category discards the picked file, because the "apk" category needs a
            // different file type and the extra fields.
            _cats.SelectionChanged += (_, _) => { if (_cats.SelectedItem is RadioButton r && !_busy) { _cat = (string)r.Tag; Reset(); } };
            p.Children.Add(_cats);
        }
        else
        {
            p.Children.Add(new TextBlock { Text = "类目：" + Cats.Name(fixedCat), Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["InkSoftBrush"] });
        }
        p.Children.Add(new TextBlock { Text = "项目：" + project.Name, FontSize = 13, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["InkSoftBrush"] });
        _pickBtn.Click += Pick_Click;
        p.Children.Add(_pickBtn);
        _apkBox.Children.Add(_version);
        _apkBox.Children.Add(_intro);
        p.Children.Add(_apkBox);
        _progBox.Children.Add(_ring);
        _progBox.Children.Add(_pct);
        p.Children.Add(_progBox);
        Content = p;

        PrimaryButtonClick += OnSubmit;
        // Cancels any close attempt during an upload, so Cancel or Escape cannot abandon a
        // transfer halfway.
        Closing += (_, a) => { if (_busy) a.Cancel = true; };
        // The cache copy from Pick.ToCache is ours: deleted when the dialog closes, submitted or not.
        Closed += (_, _) => { if (_path != null) File.Delete(_path); };
        UpdateApkBox();
    }

    /// <summary>
    /// The version and intro fields appear only for the "apk" category.
    /// </summary>
    private void UpdateApkBox() => _apkBox.Visibility = _cat == "apk" ? Visibility.Visible : Visibility.Collapsed;

    private void Reset()
    {
        if (_path != null) File.Delete(_path);
        _path = null; _fname = ""; _pickBtn.Content = "选择文件";
        _version.Text = ""; _intro.Text = "";
        UpdateApkBox();
    }

    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Only for "apk" is the picker restricted to the .apk extension.
        StorageFile? f = _cat == "apk" ? await Pick.File(".apk") : await Pick.File();
        if (f == null) return;
        // The file name is checked again after picking, whatever the picker's filter allowed.
        if (_cat == "apk" && !f.Name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
        { AppState.Toast("安装包模块只能上传 APK 文件"); return; }
        try
        {
            // The previous copy is deleted only after the new copy succeeds. If `ToCache` throws,
            // `_path` and the button text still describe the earlier pick.
            var old = _path;
            (_path, _fname) = await Pick.ToCache(f);
            if (old != null) File.Delete(old);
            _pickBtn.Content = "已选：" + _fname;
        }
        catch (Exception ex) { AppState.Toast(ex.Message); }
    }

    private async void OnSubmit(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Always keeps the dialog open, because the upload is asynchronous. On success the dialog
        // closes itself through `Hide`.
        args.Cancel = true;
        if (_busy) return;
        if (_cat.Length == 0 || _path == null) { AppState.Toast("请先选择文件"); return; }
        if (_cat == "apk" && string.IsNullOrWhiteSpace(_version.Text)) { AppState.Toast("请填写版本号"); return; }

        _busy = true; IsPrimaryButtonEnabled = false; IsSecondaryButtonEnabled = false; _pickBtn.IsEnabled = false; _cats.IsEnabled = false;
        _progBox.Visibility = Visibility.Visible; _ring.IsIndeterminate = false; _ring.Value = 0; _pct.Text = "正在上传… 0%";
        try
        {
            // Progress `p` is a fraction scaled by 100 for the 0–100 ring. For example, p=0.374
            // gives a ring value of 37.4 and the text "37%". Updates are posted to the dialog's
            // dispatcher queue so they run on its UI thread.
            await Api.Upload(_project.Id, _cat, _path, _fname, _version.Text.Trim(), _intro.Text.Trim(),
                p => DispatcherQueue.TryEnqueue(() => { _ring.Value = p * 100; _pct.Text = $"正在上传… {(int)(p * 100)}%"; }));
            AppState.Toast("提交成功");
            // `_busy` must be cleared before `Hide`, or the Closing handler would cancel the
            // close.
            Submitted = true; _busy = false; Hide();
        }
        catch (Exception ex) { AppState.Toast(string.IsNullOrEmpty(ex.Message) ? "提交失败" : ex.Message); _busy = false; IsPrimaryButtonEnabled = true; IsSecondaryButtonEnabled = true; _pickBtn.IsEnabled = true; _cats.IsEnabled = true; _progBox.Visibility = Visibility.Collapsed; }
    }
}
