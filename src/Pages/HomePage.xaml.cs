/*
 * Shows today's date, the current project name and the user's position, and opens the submission
 * dialog only for users who may submit to at least one category.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;

namespace ZalvaRel.Pages;

public sealed partial class HomePage : Page
{
    public HomePage()
    {
        InitializeComponent();
        var user = AppState.User;
        DateText.Text = DateTime.Now.ToString("yyyy年M月d日");
        ProjectText.Text = "当前项目：" + AppState.Project.Name;
        PosText.Text = string.IsNullOrWhiteSpace(user.Position) ? "未设置职位" : user.Position;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var user = AppState.User;
        // A category counts as submittable when Perm returns 2 or more for its Item1; if every
        // category is below 2, no dialog opens.
        if (Cats.All.All(c => user.Perm(c.Item1) < 2))
        {
            AppState.Toast("你没有任何类目的提交权限");
            return;
        }
        var dlg = new SubmitDialog(user, AppState.Project) { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }
}
