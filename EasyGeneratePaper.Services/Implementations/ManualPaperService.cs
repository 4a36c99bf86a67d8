/*
 * Searches audited questions for manual paper assembly. A single database query narrows the
 * candidates by question type, an optional list of origins and a difficulty range. In memory, the
 * code then counts distinct questions per test point and keeps each question that is linked to a
 * selected point only once. For the kept questions it loads the question number, stem text and use
 * count, along with the type name and origin names, then builds the result items and sorts them by
 * difficulty and then by use count. Any failure after the input checks is logged with the
 * request's filters and rethrown.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 人工组卷检索服务实现：基于 SqlSugar 在数据库侧按题型、来源、难度过滤，
/// 在内存中完成按考点计数、去重与结果组装。
/// </summary>
public sealed class ManualPaperService : IManualPaperService
{
    /// <summary>题干摘要截取长度</summary>
    private const int ContentPreviewLength = 80;
    private readonly ISqlSugarClient _db;
    private readonly ILogger<ManualPaperService> _logger;

    public ManualPaperService(ISqlSugarClient db, ILogger<ManualPaperService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ManualPaperSearchResultDto> SearchAsync(ManualPaperSearchRequestDto request, CancellationToken ct = default)
    {
        // These checks sit outside the try block, so a null request or an empty point list throws
        // without being logged.
        ArgumentNullException.ThrowIfNull(request);
        if (request.TestPointIds == null || request.TestPointIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个考点");
        }

        try
        {
            // Swaps the bounds in place on the caller's request object, so a range given as
            // 0.8..0.2 is searched, and later logged, as 0.2..0.8.
            if (request.MaxDifficulty < request.MinDifficulty)
            {
                (request.MinDifficulty, request.MaxDifficulty) = (request.MaxDifficulty, request.MinDifficulty);
            }

            // 服务端按 (testQuestionTypeId, testQuestionOrginIds[], [minDiff,maxDiff]) 过滤
            var rows = await _db.Queryable<TestQuestionAudited>()
                .Where(x => x.TestQuestionType == request.TestQuestionTypeId)
                .WhereIF(request.TestQuestionOrginIds.Count > 0,
                    x => request.TestQuestionOrginIds.Contains(x.TestQuestionOrgin))
                .Where(x => x.DifficultyValue >= request.MinDifficulty
                            && x.DifficultyValue <= request.MaxDifficulty)
                .Select(x => new
                {
                    x.TestQuestionId,
                    x.TestPointId,
                    x.TestQuestionType,
                    x.TestQuestionOrgin,
                    x.DifficultyValue
                })
                .ToListAsync(ct);

            // 内存按考点分组计数（符合题型/难度/来源筛选的去重题数）+ 所选考点交叉命中去重。
            var groupedByPoint = rows.GroupBy(x => x.TestPointId);
            // Built from every row the filters returned, so it can hold counts for test points the
            // caller did not select. A question is counted once per point even if it appears in
            // several rows for that point.
            var validCountByPoint = groupedByPoint.ToDictionary(
                g => g.Key,
                g => g.Select(x => x.TestQuestionId).Distinct().Count());

            // The set makes the per-row membership check cheap, and duplicate selected point ids
            // have no effect.
            var pointIdSet = request.TestPointIds.ToHashSet();
            // Keyed by question id. The first row seen for a question fixes its type, origin and
            // difficulty, so a question tied to two selected points yields one result.
            var deduped = new Dictionary<long, (long TestQuestionType, long TestQuestionOrgin, double DifficultyValue)>();
            foreach (var item in rows)
            {
                if (pointIdSet.Contains(item.TestPointId) && !deduped.ContainsKey(item.TestQuestionId))
                {
                    deduped[item.TestQuestionId] = (item.TestQuestionType, item.TestQuestionOrgin, item.DifficultyValue);
                }
            }

            var results = new List<ManualPaperQuestionDto>(deduped.Count);
            // With no candidates, the three lookup queries are skipped and an empty question list
            // is returned alongside the counts.
            if (deduped.Count > 0)
            {
                var questionIds = deduped.Keys.ToList();
                // 加载候选题的题号、题干与使用次数。
                var metaRows = await _db.Queryable<TestQuestionContentSource>()
                    .Where(x => questionIds.Contains(x.TestQuestionId))
                    .Select(x => new
                    {
                        x.TestQuestionId,
                        x.QuestionNo,
                        x.TestQuestionContent,
                        x.UseTimes
                    })
                    .ToListAsync(ct);
                // If several content rows share a question id, only the first one is used.
                var metaByQuestionId = metaRows
                    .GroupBy(x => x.TestQuestionId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.First());

                // 取题型名称
                var questionTypeName = await _db.Queryable<TestQuestionType>()
                    .Where(x => x.Id == request.TestQuestionTypeId)
                    .Select(x => x.QuestionType)
                    .FirstAsync(ct);
                var originIds = deduped.Values
                    .Select(v => v.TestQuestionOrgin)
                    .Distinct()
                    .ToList();
                // Origin names that come back null become empty strings here. Origins with no
                // matching row are handled during assembly.
                var originMap = originIds.Count == 0
                    ? new Dictionary<long, string>()
                    : (await _db.Queryable<TestQuestionOrgin>()
                           .Where(x => originIds.Contains(x.Id))
                           .Select(x => new
                           {
                               x.Id,
                               x.QuestionOrgin
                           })
                           .ToListAsync(ct))
                       .ToDictionary(
                           x => x.Id,
                           x => x.QuestionOrgin ?? string.Empty);

                // 组装结果：缺少题目信息时使用次数按 0 处理。
                foreach (var kvp in deduped)
                {
                    // A missing content row leaves metaRow null, which gives a null number, a null
                    // preview and a use count of zero.
                    metaByQuestionId.TryGetValue(kvp.Key, out var metaRow);

                    originMap.TryGetValue(kvp.Value.TestQuestionOrgin, out var originName);

                    results.Add(new ManualPaperQuestionDto
                    {
                        TestQuestionId = kvp.Key,
                        QuestionNo = metaRow?.QuestionNo,
                        ContentPreview = TruncateContent(metaRow?.TestQuestionContent),
                        DifficultyValue = kvp.Value.DifficultyValue,
                        UseTimes = metaRow?.UseTimes ?? 0,
                        TestQuestionTypeId = kvp.Value.TestQuestionType,
                        TestQuestionOrginId = kvp.Value.TestQuestionOrgin,
                        QuestionTypeName = questionTypeName ?? string.Empty,
                        QuestionOrginName = originName ?? string.Empty
                    });
                }

                // 试题按难度升序排列，难度相同时按使用次数升序。
                results.Sort((a, b) =>
                {
                    // For example, two items with difficulty 0.3 and use counts 5 and 2 put the
                    // item used twice first. List.Sort is not stable, so items equal on both keys
                    // have no fixed order.
                    var cmp = a.DifficultyValue.CompareTo(b.DifficultyValue);
                    return cmp != 0 ? cmp : a.UseTimes.CompareTo(b.UseTimes);
                });
            }

            return new ManualPaperSearchResultDto
            {
                Questions = results,
                ValidCountByPoint = validCountByPoint
            };
        }
        catch (Exception ex)
        {
            // Logs the filter sizes and the difficulty bounds as they stand after any swap, then
            // rethrows with the original stack.
            _logger.LogError(ex,
                "人工组卷检索失败：TypeId={TypeId}, PointCount={PointCount}, OrginCount={OrginCount}, Min={Min}, Max={Max}",
                request.TestQuestionTypeId,
                request.TestPointIds.Count,
                request.TestQuestionOrginIds.Count,
                request.MinDifficulty,
                request.MaxDifficulty);
            throw;
        }
    }

    /// <summary>截取题干摘要：折行替换为空格 + 长度截取，长度不足时截取到字符串末尾</summary>
    private static string? TruncateContent(string? content)
    {
        // A null, empty or whitespace-only stem gives a null preview.
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }
        // Each line break or tab becomes its own space without collapsing, so "a\r\nb" becomes "a
        // b" with two spaces.
        var normalized = content
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ');
        // Slices by char count: a 100-char stem keeps its first 80 chars, and a 50-char stem is
        // returned whole.
        return normalized.Length <= ContentPreviewLength
            ? normalized
            : normalized[..ContentPreviewLength];
    }
}
