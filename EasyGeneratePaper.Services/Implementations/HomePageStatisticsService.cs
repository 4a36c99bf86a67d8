/*
 * Counts the rows in the question-content, paper-history and knowledge-point tables, plus the
 * papers created today, and returns all four numbers in one DTO for the home page. The queries run
 * one after another on the same injected client, and each one honours the cancellation token. Any
 * failure is logged and then rethrown unchanged.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 首页数据概览统计服务实现。
/// 根据题干表、试卷生成历史表和知识点树表的数据统计首页概览数量。
/// </summary>
public sealed class HomePageStatisticsService : IHomePageStatisticsService
{
    private readonly ISqlSugarClient _db;
    private readonly ILogger<HomePageStatisticsService> _logger;

    /// <summary>
    /// 构造函数。
    /// </summary>
    public HomePageStatisticsService(
        ISqlSugarClient db,
        ILogger<HomePageStatisticsService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// 获取首页数据概览统计。
    /// </summary>
    public async Task<HomePageStatisticsDto> GetStatisticsAsync(
        CancellationToken ct = default)
    {
        try
        {
            // DateTime.Today is local midnight. The half-open range from today up to tomorrow
            // counts a paper created at 23:59:59 but not one created at the next midnight.
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);

            var questionCount = await _db.Queryable<TestQuestionContentSource>()
                .CountAsync(ct);

            var paperCount = await _db.Queryable<GeneratePaperHistory>()
                .CountAsync(ct);

            var knowledgePointCount = await _db.Queryable<TestPointTree>()
                .CountAsync(ct);

            var todayPaperCount = await _db.Queryable<GeneratePaperHistory>()
                .Where(x => x.CreateTime >= today && x.CreateTime < tomorrow)
                .CountAsync(ct);

            return new HomePageStatisticsDto
            {
                QuestionCount = questionCount,
                PaperCount = paperCount,
                KnowledgePointCount = knowledgePointCount,
                TodayPaperCount = todayPaperCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "查询首页数据概览统计失败");
            // A bare throw keeps the original stack trace, so callers still see where the query
            // actually failed.
            throw;
        }
    }
}
