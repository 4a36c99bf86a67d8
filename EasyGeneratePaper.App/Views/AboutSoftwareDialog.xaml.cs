namespace EasyGeneratePaper.App.Views;

/// <summary>
/// 关于软件弹窗，DataContext 为 MainWindowViewModel，在 DialogHost「MainWindowDialog」中显示。
/// </summary>
public partial class AboutSoftwareDialog : System.Windows.Controls.UserControl
{
    public AboutSoftwareDialog()
    {
        InitializeComponent();
    }
}
