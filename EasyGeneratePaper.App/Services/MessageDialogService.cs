/*
 * Routes every dialog through one Show helper that runs on the UI dispatcher, so it can be called
 * from any thread. Confirm maps Yes to true, and any other result to false.
 */
using System.Windows;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 消息弹窗服务：以主窗口为所有者的系统消息框显示确认、错误与警告。
/// </summary>
public sealed class MessageDialogService : IMessageDialogService
{
    public Task<bool> ShowConfirmAsync(string message, string title, string? detail = null)
    {
        // A blank or null detail shows only the message; otherwise it shows "message", an empty
        // line, then the detail.
        var text = string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}";
        // The result is already known when the task is created, so callers awaiting it never wait
        // past the dialog itself.
        return Task.FromResult(Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
    }

    public void ShowError(string message, string title) =>
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowWarning(string message) =>
        Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>在界面线程上显示；主窗口已显示时以其为所有者，避免消息框落到窗口后面。</summary>
    private static MessageBoxResult Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow is { IsVisible: true } owner
            ? MessageBox.Show(owner, text, title, buttons, image)
            : MessageBox.Show(text, title, buttons, image));
}
