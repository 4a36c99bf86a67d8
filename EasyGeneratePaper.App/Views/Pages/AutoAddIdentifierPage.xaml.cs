/*
 * Code-behind only loads the XAML; the page adds no loading logic.
 */
using System.Windows.Controls;

namespace EasyGeneratePaper.App.Views.Pages;

/// <summary>
/// 自动增加标识符页：选择试卷与导出文件夹后处理，无需预加载。
/// </summary>
public partial class AutoAddIdentifierPage : UserControl
{
    public AutoAddIdentifierPage()
    {
        InitializeComponent();
    }
}
