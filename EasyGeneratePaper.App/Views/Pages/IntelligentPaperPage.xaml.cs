/*
 * Initializes its view model whenever the page is loaded.
 */
using System.Windows.Controls;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 智能组卷页：考点筛选、题型题量与生成条件，显示时加载考点树与字典。
/// </summary>
public partial class IntelligentPaperPage : UserControl
{
    public IntelligentPaperPage()
    {
        InitializeComponent();
        // Loaded fires each time the page enters the visual tree, so a retained singleton view
        // model is initialized again on every visit.
        Loaded += async (_, _) =>
        {
            if (DataContext is IntelligentPaperViewModel viewModel)
                await viewModel.InitializeAsync();
        };
    }
}
