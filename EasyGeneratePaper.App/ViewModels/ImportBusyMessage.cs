namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 导入忙碌状态消息
/// </summary>
public sealed record ImportBusyMessage(bool IsActive);
