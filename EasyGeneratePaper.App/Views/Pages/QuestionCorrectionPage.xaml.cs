/*
 * Starts the QuestionCorrectionViewModel's InitializeAsync from the Loaded handler; the view model
 * must already be the DataContext by then, or nothing is loaded.
 */
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 题目纠错页，DataContext 为 QuestionCorrectionViewModel；首次显示时加载第一页。
/// </summary>
public partial class QuestionCorrectionPage : System.Windows.Controls.UserControl
{
    public QuestionCorrectionPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is QuestionCorrectionViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
