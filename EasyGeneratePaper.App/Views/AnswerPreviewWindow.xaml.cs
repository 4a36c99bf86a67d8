namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 答案预览窗体，DataContext 为 ManualPaperViewModel，显示 CurrentAnswerHtmlPath。
/// </summary>
public partial class AnswerPreviewWindow : System.Windows.Window
{
    public AnswerPreviewWindow()
    {
        InitializeComponent();
    }
}
