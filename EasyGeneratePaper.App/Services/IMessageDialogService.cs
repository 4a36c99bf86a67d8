namespace EasyGeneratePaper.App.Services;

/// <summary>消息弹窗服务（确认 / 错误 / 警告）。</summary>
public interface IMessageDialogService
{
    /// <summary>显示确认弹窗。</summary>
    /// <param name="message">提示内容。</param>
    /// <param name="title">标题。</param>
    /// <param name="detail">详细说明（可选）。</param>
    /// <returns>用户点击确认返回 true。</returns>
    Task<bool> ShowConfirmAsync(string message, string title, string? detail = null);

    /// <summary>显示错误弹窗。</summary>
    /// <param name="message">提示内容。</param>
    /// <param name="title">标题。</param>
    void ShowError(string message, string title);

    /// <summary>显示警告弹窗。</summary>
    /// <param name="message">提示内容。</param>
    void ShowWarning(string message);
}
