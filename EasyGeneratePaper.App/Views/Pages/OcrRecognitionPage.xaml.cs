/*
 * Code-behind only initializes the XAML; it adds no logic of its own.
 */
namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// OCR 智能识别页面。
/// </summary>
public partial class OcrRecognitionPage : System.Windows.Controls.UserControl
{
    public OcrRecognitionPage()
    {
        InitializeComponent();
    }
}
