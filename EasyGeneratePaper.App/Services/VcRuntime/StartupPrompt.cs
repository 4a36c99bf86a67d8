/*
 * Builds an error dialog in code, with an icon, a bold title, a wrapped message and one button,
 * and shows it modally. Nothing is returned, and closing by the button or by the title bar ends
 * the dialog the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EasyGeneratePaper.App.Services.VcRuntime;

/// <summary>
/// 启动前诊断的最小化模态弹窗：Window.ShowDialog() 阻塞至用户关闭，调用方在本方法返回后再继续。
/// 不引入 i18n 资源——启动前诊断失败属于极端路径，中文硬编码即可。
/// </summary>
internal static class StartupPrompt
{
    /// <summary>
    /// 显示模态错误弹窗并阻塞至用户关闭；关闭后无返回值（调用方负责后续动作，例如 Application.Shutdown）。
    /// </summary>
    public static void ShowError(string title, string message)
    {
        // The fixed width makes the TextBlocks below wrap; only the height adapts to the content.
        var root = new StackPanel
        {
            Width = 380,
            Margin = new Thickness(24, 20, 24, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        root.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Error,
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)),
        });

        root.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 16, 0, 0),
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });

        root.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });

        // SizeToContent.Height lets the window grow with a wrapped message, while the width stays
        // fixed and resizing is disabled.
        var window = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = Brushes.White,
            Content = root,
            ShowInTaskbar = true,
        };

        // The button is created after the window because its click handler captures window in
        // order to close it.
        var closeButton = new Button
        {
            Margin = new Thickness(0, 24, 0, 0),
            Padding = new Thickness(28, 8, 28, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = "退出程序",
        };
        // Closing ends the ShowDialog call below; as with any WPF window, this must be created and
        // shown on an STA thread.
        closeButton.Click += (_, _) => window.Close();
        root.Children.Add(closeButton);

        // 阻塞到 window.Close()；调用方决定何时退出主进程。
        window.ShowDialog();
    }
}
