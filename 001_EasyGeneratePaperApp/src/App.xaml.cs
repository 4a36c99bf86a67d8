using System.Windows;

namespace EasyGeneratePaper.App;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
}
