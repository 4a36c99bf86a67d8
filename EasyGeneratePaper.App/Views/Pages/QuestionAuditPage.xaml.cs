/*
 * Loads data into a fresh view model each time the DataContext becomes a QuestionAuditViewModel,
 * by awaiting its InitializeAsync from the DataContextChanged handler.
 */
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 题目审核页，DataContext 为 QuestionAuditViewModel；每次进入换上新的 ViewModel 时加载考点树、题型来源与第一页（WPF 可能沿用已有页面，只换 DataContext）。
/// </summary>
public partial class QuestionAuditPage : System.Windows.Controls.UserControl
{
    public QuestionAuditPage()
    {
        InitializeComponent();
        DataContextChanged += async (_, _) =>
        {
            if (DataContext is QuestionAuditViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
