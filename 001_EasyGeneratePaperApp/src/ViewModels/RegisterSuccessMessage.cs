namespace EasyGeneratePaper.App.ViewModels;

/// <summary>激活/测试使用权限信息保存成功消息。</summary>
public sealed record RegisterSuccessMessage;

/// <summary>关闭激活/测试使用权限信息窗口消息。</summary>
public sealed record CloseRegisterWindowMessage;
