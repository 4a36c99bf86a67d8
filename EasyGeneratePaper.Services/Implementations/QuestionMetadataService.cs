/*
 * Builds a map from test question id to its question number, difficulty, use count and
 * knowledge-point text with at most three batched SqlSugar queries. Content rows are read first
 * and alone decide which ids appear in the map. Audited rows then supply point ids, which one more
 * query turns into node text, joined onto entries already in the map. A question with audited rows
 * but no content row is left out, and any failure is logged with the requested count and rethrown.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题目元信息批量查询服务实现。
/// 优化：用少量批量查询拿全部题目的 难度/使用次数/知识点，避免逐题访问。
/// </summary>
public sealed class QuestionMetadataService : IQuestionMetadataService
{
    private readonly ISqlSugarClient _db;
    private readonly ILogger<QuestionMetadataService> _logger;

    /// <summary>
    /// 构造函数。
    /// </summary>
    public QuestionMetadataService(ISqlSugarClient db, ILogger<QuestionMetadataService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<long, QuestionMetadataDto>> GetMetadataAsync(
        IReadOnlyList<long> testQuestionIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(testQuestionIds);
        // Empty input returns a fresh empty map without touching the database.
        if (testQuestionIds.Count == 0)
        {
            return new Dictionary<long, QuestionMetadataDto>();
        }

        try
        {
            // Duplicates are removed before building the IN filter.
            var ids = testQuestionIds.Distinct().ToList();

            // 1) 批量查 内容+难度+使用次数（test_question_content_source）
            var contentRows = await _db.Queryable<TestQuestionContentSource>()
                .Where(x => ids.Contains(x.TestQuestionId))
                .Select(x => new { x.TestQuestionId, x.QuestionNo, x.DifficultyValue, x.UseTimes })
                .ToListAsync(ct);

            // If several content rows share one question id, only the first row the database
            // returns is used, and the query sets no order for it.
            var dict = contentRows
                .GroupBy(x => x.TestQuestionId)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        var first = g.First();
                        return new QuestionMetadataDto
                        {
                            TestQuestionId = first.TestQuestionId,
                            QuestionNo = first.QuestionNo,
                            DifficultyValue = first.DifficultyValue,
                            UseTimes = first.UseTimes
                        };
                    });

            // 2) 批量查 知识点（test_question_audited.test_point_id → test_point_text）
            var auditedRows = await _db.Queryable<TestQuestionAudited>()
                .Where(x => ids.Contains(x.TestQuestionId))
                .OrderBy(x => x.Id)
                .Select(x => new { x.TestQuestionId, x.TestPointId })
                .ToListAsync(ct);

            var pointIds = auditedRows.Select(x => x.TestPointId).Distinct().ToList();
            var pointNames = new Dictionary<long, string>();
            // With no audited rows the point-name query is skipped and every entry keeps its
            // default point text.
            if (pointIds.Count > 0)
            {
                pointNames = (await _db.Queryable<TestPointTree>()
                    .Where(x => pointIds.Contains(x.Id))
                    .Select(x => new { x.Id, x.NodeText })
                    .ToListAsync(ct))
                    .ToDictionary(x => x.Id, x => x.NodeText ?? string.Empty);
            }

            // GroupBy keeps source order inside each group, so the Id ordering above sets the
            // order of names in the joined text.
            foreach (var grp in auditedRows.GroupBy(x => x.TestQuestionId))
            {
                if (dict.TryGetValue(grp.Key, out var meta))
                {
                    var names = new List<string>();
                    foreach (var p in grp.Select(x => x.TestPointId).Distinct())
                    {
                        // Unknown points and blank node text are dropped, so points A, an unknown
                        // one and B give "A/B". If every point is dropped the text becomes an
                        // empty string.
                        if (pointNames.TryGetValue(p, out var name) && !string.IsNullOrWhiteSpace(name))
                        {
                            names.Add(name);
                        }
                    }
                    meta.TestPointText = string.Join("/", names);
                }
            }

            return dict;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量查询题目元信息失败：题目数={Count}", testQuestionIds.Count);
            // A bare throw keeps the original stack trace, and cancellation surfaces as the
            // original exception after it is logged.
            throw;
        }
    }
}
