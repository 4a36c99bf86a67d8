using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyGeneratePaper.App.ViewModels.Navigation;

/// <summary>
/// 导航菜单项
/// </summary>
public partial class NavigationMenuItem : ObservableObject
{
    /// <summary>
    /// 菜单标题
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// 菜单图标
    /// </summary>
    public MaterialDesignThemes.Wpf.PackIconKind Icon { get; init; }

    /// <summary>
    /// 页面标识
    /// </summary>
    public string PageKey { get; init; } = string.Empty;

    /// <summary>
    /// 菜单描述
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// 是否选中
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// 角标数量（大于 0 时显示）
    /// </summary>
    [ObservableProperty]
    private int badgeCount;
    
    /// <summary>
    /// 是否为新功能（显示"新功能"标签）
    /// </summary>
    public bool IsNew { get; init; }
    
    /// <summary>
    /// 是否显示角标
    /// </summary>
    public bool HasBadge => BadgeCount > 0;

    /// <summary>
    /// HasBadge is computed, so it must be raised by hand whenever BadgeCount changes or bound
    /// badges stay stale.
    /// </summary>
    partial void OnBadgeCountChanged(int value) => OnPropertyChanged(nameof(HasBadge));
}
