/*
 * On each Loaded event, asks the QuestionDuplicateCheckViewModel for its next pending item through
 * LoadNextAsync; if DataContext is not that view model, nothing happens.
 */
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 题目查重页，DataContext 为 QuestionDuplicateCheckViewModel；每次显示时加载下一条待确认相似题。
/// </summary>
public partial class QuestionDuplicateCheckPage : System.Windows.Controls.UserControl
{
    public QuestionDuplicateCheckPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is QuestionDuplicateCheckViewModel vm)
                await vm.LoadNextAsync();
        };
    }
}
