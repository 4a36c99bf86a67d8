namespace EasyGeneratePaper.App.ViewModels;

/// <summary>注册成功消息。</summary>
public sealed record RegisterSuccessMessage;

/// <summary>关闭注册窗口消息。</summary>
public sealed record CloseRegisterWindowMessage;
