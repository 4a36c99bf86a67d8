namespace EasyGeneratePaper.App.ViewModels;

/// <summary>分页栏中的一个页码按钮。</summary>
public sealed class PageNumberItem
{
    /// <summary>页码；-1 表示省略号占位，不是真实页码。</summary>
    public int Number { get; init; }

    /// <summary>是否为当前页。</summary>
    public bool IsCurrent { get; init; }
}
