/*
 * Loads statistics whenever a new home view model is attached, not on each Loaded event.
 */
using System.Windows.Controls;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 首页：数据概览，每次进入换上新的 ViewModel 时加载统计（再次点击首页时 WPF 沿用已有页面，只换 DataContext）。
/// </summary>
public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
        DataContextChanged += async (_, _) =>
        {
            // The type check skips a DataContext that is null or of another type, for example when
            // the page is being swapped out.
            if (DataContext is HomePageViewModel viewModel)
                await viewModel.InitializeAsync();
        };
    }
}
