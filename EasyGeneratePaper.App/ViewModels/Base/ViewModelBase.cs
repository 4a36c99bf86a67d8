using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyGeneratePaper.App.ViewModels.Base;

/// <summary>
/// 所有 ViewModel 的基类
/// </summary>
public partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// 页面标题
    /// </summary>
    [ObservableProperty]
    private string title = string.Empty;

    /// <summary>
    /// 是否正在加载
    /// </summary>
    [ObservableProperty]
    private bool isBusy;
}
