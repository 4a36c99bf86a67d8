/*
 * Loads dashboard counts once from the statistics service into four observable properties for
 * binding, and sets the page title in the constructor. InitializeAsync is guarded so that only its
 * first call reaches the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 首页视图模型
/// </summary>
public partial class HomePageViewModel : ViewModelBase
{
    private readonly IHomePageStatisticsService _statisticsService;
    private readonly ILogger<HomePageViewModel>? _logger;

    private bool _initialized;

    /// <summary>
    /// 初始化 <see cref="HomePageViewModel"/> 类的新实例。
    /// </summary>
    /// <param name="statisticsService">首页概览统计服务</param>
    /// <param name="logger">日志记录器</param>
    public HomePageViewModel(
        IHomePageStatisticsService statisticsService,
        ILogger<HomePageViewModel> logger)
    {
        _statisticsService = statisticsService;
        _logger = logger;
        Title = "首页";
    }

    /// <summary>
    /// 试题总数
    /// </summary>
    [ObservableProperty]
    public partial int QuestionCount { get; set; }

    /// <summary>
    /// 试卷总数
    /// </summary>
    [ObservableProperty]
    public partial int PaperCount { get; set; }

    /// <summary>
    /// 知识点总数
    /// </summary>
    [ObservableProperty]
    public partial int KnowledgePointCount { get; set; }

    /// <summary>
    /// 今日已生成的试卷数
    /// </summary>
    [ObservableProperty]
    public partial int TodayPaperCount { get; set; }

    /// <summary>
    /// 异步初始化首页数据
    /// </summary>
    /// <returns>异步任务</returns>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        // The flag is set before the await, so a second call made while loading is in progress
        // returns at once. Because the flag is never reset, a failed load is not retried and the
        // counts stay at 0.
        _initialized = true;

        try
        {
            // A default token is passed, so this load cannot be cancelled.
            var statistics = await _statisticsService.GetStatisticsAsync(default(CancellationToken));
            QuestionCount = statistics.QuestionCount;
            PaperCount = statistics.PaperCount;
            KnowledgePointCount = statistics.KnowledgePointCount;
            TodayPaperCount = statistics.TodayPaperCount;
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the logger call is skipped when no logger is present.
            _logger?.LogError(ex, "加载首页数据概览统计失败");
        }
    }
}
