using System.Windows.Controls;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 首页：数据概览，显示时加载统计。
/// </summary>
public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is HomePageViewModel viewModel)
                await viewModel.InitializeAsync();
        };
    }
}
