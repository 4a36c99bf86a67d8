/*
 * Code-behind for the question import page that only loads its XAML layout.
 */
namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 题目导入页，DataContext 为 QuestionImportViewModel。
/// </summary>
public partial class QuestionImportPage : System.Windows.Controls.UserControl
{
    public QuestionImportPage()
    {
        InitializeComponent();
    }
}
