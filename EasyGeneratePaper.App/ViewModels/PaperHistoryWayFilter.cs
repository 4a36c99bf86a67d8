/*
 * Filter options for paper history by generation method; All is the default.
 */
namespace EasyGeneratePaper.App.ViewModels;

/// <summary>组卷历史按组卷方式筛选。</summary>
public enum PaperHistoryWayFilter
{
    All,
    Manual,
    Intelligent,
}
