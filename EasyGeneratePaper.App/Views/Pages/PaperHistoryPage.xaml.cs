/*
 * Initializes its view model whenever the page is loaded.
 */
using System.Windows.Controls;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 组卷记录页：检索、分页与重新打开试卷，显示时加载第一页。
/// </summary>
public partial class PaperHistoryPage : UserControl
{
    public PaperHistoryPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Runs on every Loaded event; a DataContext of another type is ignored.
            if (DataContext is PaperHistoryViewModel viewModel)
                await viewModel.InitializeAsync();
        };
    }
}
