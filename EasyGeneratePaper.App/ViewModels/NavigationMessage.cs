using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 导航消息：导航服务解析出目标页面 ViewModel 后发送，主窗口据此切换当前页面。
/// </summary>
public sealed record NavigationMessage(ObservableObject TargetViewModel);
