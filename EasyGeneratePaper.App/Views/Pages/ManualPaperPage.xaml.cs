/*
 * Initializes its view model whenever the page is loaded.
 */
using System.Windows.Controls;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 人工组卷页：考点检索、题目卡片与试题篮，显示时加载考点树与字典。
/// </summary>
public partial class ManualPaperPage : UserControl
{
    public ManualPaperPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Runs on every Loaded event, so returning to the page initializes the singleton view
            // model again.
            if (DataContext is ManualPaperViewModel viewModel)
                await viewModel.InitializeAsync();
        };
    }
}
