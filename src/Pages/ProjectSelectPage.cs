/*
 * Lets the signed-in user choose a project, reload their profile from the server, or log out after
 * confirming. Entering a project and logging out are handed to AppState.Window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace ZalvaRel.Pages;

public sealed partial class ProjectSelectPage : Page
{
    public ProjectSelectPage()
    {
        InitializeComponent();
        Bind(AppState.User);
    }

    /// <summary>
    /// Fills the greeting, project list and empty-state message from a user. It runs at
    /// construction and after each successful refresh.
    /// </summary>
    private void Bind(User u)
    {
        Sub.Text = $"{u.Display}，请选择要进入的项目";
        List.ItemsSource = u.Projects;
        Empty.Visibility = u.Projects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void List_ItemClick(object sender, ItemClickEventArgs e) => AppState.Window.EnterProject((Project)e.ClickedItem);

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the request fails, AppState.User and the list keep their previous values and only
            // the error message is toasted.
            var me = await Api.Me();
            AppState.User = me;
            Bind(me);
        }
        catch (System.Exception ex)
        {
            AppState.Toast(ex.Message);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (await Dlg.Confirm("退出登录", "确定要退出当前账号吗？", "退出", false))
            AppState.Window.Logout();
    }
}
