/*
 * Project home page that shows the current project's name and builds one tappable card for each
 * category in Cats.All. Tapping a card checks the user's permission for that category and, if
 * allowed, hosts a new ModulePage in ModuleHost. The module's back request clears ModuleHost
 * again. A separate button hands project switching to the main window.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.System;

namespace ZalvaRel.Pages;

public sealed partial class ProjectPage : Page
{
    public ProjectPage()
    {
        InitializeComponent();
        ProjName.Text = AppState.Project.Name;

        // 首页：竖向单列卡片（每行一个类目）
        foreach (var (id, name) in Cats.All)
        {
            var card = new Border
            {
                Style = (Style)Application.Current.Resources["GlassCard"],
                Padding = new Thickness(24, 22, 24, 22),
                Tag = id,
            };
            var grid = new Grid();
            grid.Children.Add(new TextBlock { Text = name, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = (Brush)Application.Current.Resources["InkBrush"] });
            grid.Children.Add(new TextBlock { Text = "›", FontSize = 24, HorizontalAlignment = HorizontalAlignment.Right, Foreground = (Brush)Application.Current.Resources["SkyDeepBrush"] });
            card.Child = grid;
            card.Tapped += Card_Tapped;
            // Hover feedback only: the card dims while the pointer is over it and is fully
            // restored when the pointer leaves.
            card.PointerEntered += (s, _) => ((Border)s).Opacity = 0.85;
            card.PointerExited += (s, _) => ((Border)s).Opacity = 1.0;
            Cards.Children.Add(card);
        }
    }

    private void Card_Tapped(object sender, TappedRoutedEventArgs e)
    {
        string id = (string)((Border)sender).Tag;
        // Any permission level below 1 counts as no access; for example, Perm returning 0 shows a
        // toast and leaves ModuleHost unchanged.
        if (AppState.User.Perm(id) < 1)
        {
            AppState.Toast("无权访问");
            return;
        }
        // Each tap creates a fresh ModulePage, so no module state is kept between visits to a
        // category.
        var page = new ModulePage(id);
        page.BackRequested += () => ModuleHost.Content = null;
        ModuleHost.Content = page;
    }

    private void Switch_Click(object sender, RoutedEventArgs e) => AppState.Window.SwitchProject();
}
