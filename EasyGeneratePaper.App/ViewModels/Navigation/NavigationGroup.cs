using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace EasyGeneratePaper.App.ViewModels.Navigation;

/// <summary>
/// 导航分组
/// </summary>
public partial class NavigationGroup : ObservableObject
{
    /// <summary>
    /// 分组标题
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// 分组图标
    /// </summary>
    public MaterialDesignThemes.Wpf.PackIconKind Icon { get; init; }

    /// <summary>
    /// 是否展开
    /// </summary>
    [ObservableProperty]
    private bool isExpanded = true;

    /// <summary>
    /// 菜单项集合
    /// </summary>
    public ObservableCollection<NavigationMenuItem> Items { get; } = new();
}
