using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 题目审核页，DataContext 为 QuestionAuditViewModel；首次显示时加载考点树、题型来源与第一页。
/// </summary>
public partial class QuestionAuditPage : System.Windows.Controls.UserControl
{
    public QuestionAuditPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is QuestionAuditViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
