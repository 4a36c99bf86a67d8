/*
 * Init-only data holder; TypeName defaults to empty instead of null.
 */
namespace EasyGeneratePaper.App.ViewModels;

/// <summary>试题篮按题型统计的一项（题型名称 + 题数）。</summary>
public sealed class BasketTypeStatItem
{
    public string TypeName { get; init; } = string.Empty;

    public int Count { get; init; }
}
