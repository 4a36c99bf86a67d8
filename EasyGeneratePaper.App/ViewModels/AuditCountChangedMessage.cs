namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 用于通知审核试题数量已更改的轻量消息。
/// </summary>
public sealed record AuditCountChangedMessage;
