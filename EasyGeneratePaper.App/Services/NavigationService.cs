/*
 * Keeps a map from page key to view-model type. NavigateTo resolves the view model from the
 * container and announces it by message, so the service never touches the window itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 主窗口导航服务：页面键映射到 ViewModel 类型，导航时从容器解析该 ViewModel
/// 并发送 <see cref="NavigationMessage"/>，由 MainWindowViewModel 切换当前页面。
/// </summary>
public sealed class NavigationService(IServiceProvider serviceProvider) : INavigationService
{
    /// <summary>
    /// Uses an ordinal, case-sensitive key comparison; registering the same key again replaces its
    /// type.
    /// </summary>
    private readonly Dictionary<string, Type> _pages = [];

    public void RegisterPage(string pageKey, Type viewModelType) => _pages[pageKey] = viewModelType;

    public void NavigateTo(string pageKey)
    {
        // Every key must be registered before it is navigated to; MainWindow.OnLoaded does this
        // before navigating to Home.
        if (!_pages.TryGetValue(pageKey, out var viewModelType))
        {
            throw new InvalidOperationException($"未注册的页面键: {pageKey}");
        }

        // 单例页面再次进入时保留其状态；瞬态页面（首页、题目审核）每次进入都是新的实例
        var viewModel = (ObservableObject)serviceProvider.GetRequiredService(viewModelType);
        // The resolved type must derive from ObservableObject, or the cast above throws.
        WeakReferenceMessenger.Default.Send(new NavigationMessage(viewModel));
    }
}
