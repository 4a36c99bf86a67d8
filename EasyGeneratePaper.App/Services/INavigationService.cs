namespace EasyGeneratePaper.App.Services;

/// <summary>主窗口导航服务。</summary>
public interface INavigationService
{
    /// <summary>导航到指定页面。</summary>
    /// <param name="pageKey">页面键。</param>
    void NavigateTo(string pageKey);

    /// <summary>注册页面键与 ViewModel 的映射。</summary>
    /// <param name="pageKey">页面键。</param>
    /// <param name="viewModelType">ViewModel 类型。</param>
    void RegisterPage(string pageKey, Type viewModelType);
}
