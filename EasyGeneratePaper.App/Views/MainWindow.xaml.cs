/*
 * Hosts the main shell. Once loaded, it registers every navigation page, shows Home, and then
 * starts the background checks that feed the view model.
 */
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 主窗口：左侧导航菜单，右侧当前页面（按 ViewModel 类型选择 DataTemplate）。
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Setup waits for Loaded, so the window exists before pages are navigated.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// 注册全部页面键并进入首页；随后检测 Word/WPS，启动 doc→docx 迁移与更新检查，刷新两个角标。
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so a later Loaded event does not register pages or start checks
        // again.
        Loaded -= OnLoaded;

        var navigation = Ioc.Default.GetRequiredService<INavigationService>();
        // Home is prepended to the group items, so it is registered along with every menu page
        // before the navigation below.
        foreach (var item in _viewModel.NavigationGroups.SelectMany(group => group.Items).Prepend(_viewModel.HomeItem))
        {
            navigation.RegisterPage(item.PageKey, MainWindowViewModel.GetPageViewModelType(item.PageKey));
        }
        navigation.NavigateTo("Home");

        // Awaited so Office availability is known before migration starts.
        await _viewModel.CheckOfficeAvailabilityAsync();
        // The remaining tasks are started without awaiting and run alongside each other; the
        // window stays responsive.
        _ = _viewModel.RunMigrationAsync();
        _ = _viewModel.CheckForUpdateAsync();
        _ = _viewModel.RefreshDuplicateBadgeAsync();
        _ = _viewModel.RefreshAuditBadgeAsync();
    }
}
