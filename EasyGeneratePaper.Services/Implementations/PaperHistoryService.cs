/*
 * Serves two read operations over stored paper-generation history. The first is a filtered, paged
 * listing. The second rebuilds a saved paper's question list from its JSON column. SearchAsync
 * normalises the paging input and builds one filtered query, which it reuses for both the total
 * count and the page fetch. RestoreQuestionsAsync deserialises the stored items and loads the
 * matching bank rows and their type and origin lookups in batched queries. It then rebuilds the
 * list in the stored order. Both methods share only the injected SqlSugar client and logger, and
 * both log a failure and rethrow it.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System.Text.Json;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 组卷历史记录检索服务，基于 SqlSugar 提供分页查询
/// </summary>
public sealed class PaperHistoryService : IPaperHistoryService
{
    /// <summary>
    /// Database client used to build every query in this class.
    /// </summary>
    private readonly ISqlSugarClient _db;
    private readonly ILogger<PaperHistoryService> _logger;

    public PaperHistoryService(ISqlSugarClient db, ILogger<PaperHistoryService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<PaperHistorySearchResult> SearchAsync(
        PaperHistorySearchRequest request,
        CancellationToken ct = default)
    {
        // A null request throws before the try block, so it is not logged as a search failure.
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // Paging input is normalised rather than rejected: a page index of 0 or below becomes
            // 1, and the page size is clamped to 1..100. For example, a size of 0 becomes 1, 500
            // becomes 100, and 20 stays 20.
            var pageIndex = Math.Max(1, request.PageIndex);
            var pageSize = Math.Clamp(request.PageSize, 1, 100);

            // Each filter is added only when its request value is non-blank. The keyword is
            // trimmed and matched as a substring of PaperName, while the generation way must match
            // exactly.
            var baseQuery = _db.Queryable<GeneratePaperHistory>()
                .WhereIF(!string.IsNullOrWhiteSpace(request.Keyword),
                    x => x.PaperName.Contains(request.Keyword.Trim()))
                .WhereIF(!string.IsNullOrWhiteSpace(request.GeneratePaperWay),
                    x => x.GeneratePaperWay == request.GeneratePaperWay);

            // The count runs on the filtered query before ordering and paging, so TotalCount
            // covers every match and not just the returned page.
            var totalCount = await baseQuery.CountAsync(ct);

            List<PaperHistoryListItemDto> items;
            // When nothing matches, the second round trip is skipped and an empty list is returned
            // with TotalCount 0.
            if (totalCount == 0)
            {
                items = [];
            }
            else
            {
                // Newest records come first, and the page is taken with the normalised index and
                // size. Requesting a page past the end simply yields an empty list.
                items = await baseQuery
                    .OrderBy(x => x.CreateTime, OrderByType.Desc)
                    .Select(x => new PaperHistoryListItemDto
                    {
                        Id = x.Id,
                        PaperName = x.PaperName,
                        DifficultyValue = x.DifficultyValue,
                        GeneratePaperWay = x.GeneratePaperWay,
                        CreateTime = x.CreateTime,
                        PaperData = x.PaperData
                    })
                    .ToPageListAsync(pageIndex, pageSize);
            }

            return new PaperHistorySearchResult
            {
                Items = items,
                TotalCount = totalCount
            };
        }
        catch (Exception ex)
        {
            // The raw request values are logged here, not the clamped ones.
            _logger.LogError(ex,
                "分页检索组卷记录失败：PageIndex={PageIndex}, PageSize={PageSize}",
                request.PageIndex,
                request.PageSize);
            // The exception is rethrown unchanged, so callers still see the original error after
            // it has been logged.
            throw;
        }
    }

    /// <summary>
    /// 根据 PaperData（JSON）还原试卷包含的题目详情
    /// PaperData 中保存的是 PaperExportHistoryItemDto 列表，按 TestQuestionId 关联题库中的
    /// 题目信息（题型、来源、难度、使用次数）并补充名称信息，供重导出渲染复用。
    /// </summary>
    /// <param name="paperDataJson">PaperData 字段值（JSON 文本）</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>试卷题目列表</returns>
    public async Task<List<ManualPaperQuestionDto>> RestoreQuestionsAsync(
        string paperDataJson,
        CancellationToken ct = default)
    {
        // Null, empty or whitespace input returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(paperDataJson))
        {
            return [];
        }

        try
        {
            // Malformed JSON throws JsonException, which the catch below logs and rethrows. A
            // literal JSON null deserialises to null and is handled on the next line.
            var historyItems = JsonSerializer.Deserialize<List<PaperExportHistoryItemDto>>(paperDataJson);
            if (historyItems == null || historyItems.Count == 0)
            {
                return [];
            }

            // Duplicate question IDs are collapsed so the IN query lists each ID once. The paper
            // order is kept separately by the historyItems loop below.
            var questionIds = historyItems.Select(x => x.TestQuestionId).Distinct().ToList();

            // 1. 查询题目内容来源
            var sources = await _db.Queryable<TestQuestionContentSource>()
                .Where(x => questionIds.Contains(x.TestQuestionId))
                .ToListAsync(ct);

            // If the bank holds several rows for one TestQuestionId, only the first one returned
            // is used.
            var sourceByQuestion = sources
                .GroupBy(x => x.TestQuestionId)
                .ToDictionary(g => g.Key, g => g.First());

            // 2. 查询题型、来源字典
            var typeIds = sources.Select(x => x.TestQuestionType).Distinct().ToList();
            // Type and origin IDs come from the bank rows that were found, not from the JSON, so
            // IDs of questions missing from the bank are never queried.
            var orginIds = sources.Select(x => x.TestQuestionOrgin).Distinct().ToList();

            // An empty ID list skips the query and yields an empty dictionary. Every later lookup
            // then misses, and the name falls back to an empty string.
            var types = typeIds.Count == 0
                ? []
                : (await _db.Queryable<TestQuestionType>().Where(x => typeIds.Contains(x.Id)).ToListAsync(ct))
                    .ToDictionary(x => x.Id);

            // Same pattern as the type lookup, keyed by origin ID.
            var orgins = orginIds.Count == 0
                ? []
                : (await _db.Queryable<TestQuestionOrgin>().Where(x => orginIds.Contains(x.Id)).ToListAsync(ct))
                    .ToDictionary(x => x.Id);

            // 3. 组装（保持试卷原顺序）
            var result = new List<ManualPaperQuestionDto>(historyItems.Count);
            // Iterating the deserialised items rather than the query results keeps the paper's
            // original order, and an ID that appears twice in the paper produces two entries.
            foreach (var historyItem in historyItems)
            {
                // Questions no longer in the bank are logged and dropped, so the result can be
                // shorter than the stored list.
                if (!sourceByQuestion.TryGetValue(historyItem.TestQuestionId, out var source))
                {
                    _logger.LogWarning("组卷记录还原：题目 {Id} 在题库中不存在，跳过", historyItem.TestQuestionId);
                    continue;
                }

                // A missing type or origin row leaves the out variable null. The name then becomes
                // an empty string, while the raw ID is still copied.
                types.TryGetValue(source.TestQuestionType, out var questionType);
                orgins.TryGetValue(source.TestQuestionOrgin, out var questionOrgin);

                result.Add(new ManualPaperQuestionDto
                {
                    TestQuestionId = source.TestQuestionId,
                    QuestionNo = source.QuestionNo,
                    DifficultyValue = source.DifficultyValue,
                    UseTimes = source.UseTimes,
                    TestQuestionTypeId = source.TestQuestionType,
                    TestQuestionOrginId = source.TestQuestionOrgin,
                    QuestionTypeName = questionType?.QuestionType ?? string.Empty,
                    QuestionOrginName = questionOrgin?.QuestionOrgin ?? string.Empty
                });
            }

            // Returns one entry per stored item that still has a bank row, in paper order.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "还原组卷记录题目失败");
            throw;
        }
    }
}
