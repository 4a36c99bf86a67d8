namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 待确认变更消息
/// </summary>
public sealed record PendingConfirmChangedMessage;
