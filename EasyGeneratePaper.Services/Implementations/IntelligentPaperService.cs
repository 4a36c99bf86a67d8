/*
 * Builds an exam paper from audited questions. It validates the request, then collects candidates
 * whose knowledge point, type and origin match, groups them by question and filters them by use
 * frequency. The genetic-algorithm engine evolves a paper from that pool, and the winning question
 * ids become sorted preview cards with a per-type summary. The pool query, the evolution and the
 * card queries run strictly in sequence, all under the same cancellation token. A best fitness
 * below the requested target still returns the cards, with Success false and a hint message.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 智能组卷服务实现：构建候选题池并交由遗传算法引擎进化出最优试卷。
/// 数据层通过 SqlSugar 实体查询获取候选题。
/// </summary>
public sealed class IntelligentPaperService : IIntelligentPaperService
{
    /// <summary>
    /// Maximum length kept by TruncateContent after whitespace replacement; longer content is cut
    /// at exactly this many characters, with no ellipsis appended.
    /// </summary>
    private const int ContentPreviewLength = 80; // 内容预览长度

    private readonly ISqlSugarClient _db;
    private readonly IGeneticAlgorithmEngine _engine;
    private readonly ILogger<IntelligentPaperService> _logger;

    public IntelligentPaperService(
        ISqlSugarClient db,
        IGeneticAlgorithmEngine engine,
        ILogger<IntelligentPaperService> logger)
    {
        _db = db;
        _engine = engine;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IntelligentPaperGenerateResultDto> GenerateAsync(
        IntelligentPaperRequest request,
        IProgress<GeneticAlgorithmProgress>? progress = null,
        CancellationToken ct = default)
    {
        // These argument and validation checks run before the try block, so their exceptions reach
        // the caller without the error log below.
        ArgumentNullException.ThrowIfNull(request);

        // 1. 参数校验
        if (request.TestPointIds == null || request.TestPointIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个考点。");
        }

        if (request.DifficultyValue <= 0)
        {
            throw new InvalidOperationException("试卷难度系数必须大于 0。");
        }

        // Everything from here on is inside the try, so the "no type has a count" error thrown by
        // BuildCandidatePoolAsync is logged as an error and rethrown.
        try
        {
            // 2. 构建候选题池
            var pool = await BuildCandidatePoolAsync(request, ct);

            // 3. 遗传算法进化
            var best = await _engine.EvolveAsync(pool, request, progress, ct);

            // 4. 整理结果
            var questionIds = best.AllQuestionIds;
            // For example, fitness 0.92 against target 0.90 counts as success, while 0.88 sets
            // Success false and fills Message with the hint to lower the target.
            var success = best.Fitness >= request.TargetFitness;

            // 5. 构建题目预览卡片
            var questions = await BuildQuestionCardsAsync(questionIds, ct);

            // The logged count is the number of cards built, which can be smaller than the
            // engine's id list because ids with no audit row are skipped.
            _logger.LogInformation(
                "智能组卷完成：达标={Success}, 适应度={Fitness:F2}, 目标={Target:F2}, 平均难度={Difficulty:F2}, 代数={Generations}, 题数={Count}",
                success, best.Fitness, request.TargetFitness, best.AverageDifficulty, best.Generations, questions.Count);

            return new IntelligentPaperGenerateResultDto
            {
                Success = success,
                Fitness = best.Fitness,
                AverageDifficulty = best.AverageDifficulty,
                PointCoverage = best.PointCoverage,
                DifficultyMatch = best.DifficultyMatch,
                Generations = best.Generations,
                Questions = questions,
                TypeStatsText = BuildTypeStatsText(questions),
                Message = success ? string.Empty : "当前约束条件未能生成符合要求的试卷，您可适当降低适应度再试"
            };
        }
        catch (OperationCanceledException)
        {
            // 用户取消：把取消一路抛给上层，由它保留原结果并提示
            _logger.LogInformation("智能组卷已被用户取消");
            // This catch must precede the general one so that cancellation is logged at
            // information level and rethrown rather than recorded as a failure.
            throw;
        }
        catch (Exception ex)
        {
            // 失败日志统一记录参数摘要，方便定位"题池为空 / 约束无解 / 进化异常"
            _logger.LogError(ex,
                "智能组卷失败：考点数={PointCount}, 来源数={OriginCount}, 频率={Frequency}, 难度={Difficulty}, 目标适应度={Target}",
                request.TestPointIds.Count, request.TestQuestionOrginIds.Count,
                request.UseFrequency, request.DifficultyValue, request.TargetFitness);
            // A bare throw rethrows the same exception object, so the caller sees the original
            // type, message and stack.
            throw; // 保留原异常堆栈，便于上层 UI 显示
        }
    }

    /// <summary>
    /// 读取审核库并筛出候选题：考点集合与题型必须命中（考点交集非空），其余条件可选。
    /// </summary>
    private async Task<IntelligentPaperCandidatePool> BuildCandidatePoolAsync(
        IntelligentPaperRequest request,
        CancellationToken ct)
    {
        // The set removes duplicate point ids; it is also handed to the pool as SelectedPointIds.
        var selectedPointSet = request.TestPointIds.ToHashSet();
        // Only types with a count above zero take part; a type mapped to 0 is left out of the
        // query entirely.
        var typeIds = request.QuestionCountByType
                              .Where(kvp => kvp.Value > 0)
                              .Select(kvp => kvp.Key)
                              .ToList();
        if (typeIds.Count == 0)
        {
            throw new InvalidOperationException("请至少为一种题型设置题量。");
        }

        // 2.1 先按考点 / 题型 / 来源在 DB 侧过滤，最小化传输量
        // 不在 DB 端按使用频率过滤——频率需要跨资料累计统计，DB 侧无法直接计算，
        // 故仅取考点交集 + 题型 + 来源，将所有存在的题目拿到内存后再统一按频率筛选。
        var rows = await _db.Queryable<TestQuestionAudited>()
            .Where(x => selectedPointSet.Contains(x.TestPointId))
            .Where(x => typeIds.Contains(x.TestQuestionType))
            .WhereIF(request.TestQuestionOrginIds.Count > 0,
                x => request.TestQuestionOrginIds.Contains(x.TestQuestionOrgin))
            .Select(x => new
            {
                x.TestQuestionId,
                x.TestPointId,
                x.TestQuestionType,
                x.TestQuestionOrgin,
                x.DifficultyValue
            })
            .ToListAsync(ct);

        // 2.2 内存中聚合：question → types/sources/pointHits/pointsByQuestion(用于 CoverScore)
        var candidatesByQuestion = new Dictionary<long, IntelligentCandidateQuestion>();
        // A question can come back in several rows with different point ids; this map gathers
        // every matched point per question.
        var pointsByQuestion = new Dictionary<long, HashSet<long>>(); // 供考点覆盖打分用
        foreach (var row in rows)
        {
            // The first row seen for a question fixes its type, origin and difficulty; later rows
            // for the same id only add point ids.
            if (!candidatesByQuestion.TryGetValue(row.TestQuestionId, out var cand))
            {
                cand = new IntelligentCandidateQuestion
                {
                    TestQuestionId = row.TestQuestionId,
                    TestQuestionTypeId = row.TestQuestionType,
                    TestQuestionOrginId = row.TestQuestionOrgin,
                    DifficultyValue = row.DifficultyValue
                };
                candidatesByQuestion[row.TestQuestionId] = cand;
                // The collection expression creates an empty HashSet for this question, ready for
                // the Add below.
                pointsByQuestion[row.TestQuestionId] = [];
            }
            pointsByQuestion[row.TestQuestionId].Add(row.TestPointId);
        }

        // With no matching questions, the method skips the frequency query and returns a pool
        // holding only the selected points, which is still passed to the engine.
        if (candidatesByQuestion.Count == 0)
        {
            return new IntelligentPaperCandidatePool { SelectedPointIds = selectedPointSet };
        }

        // 2.3 批量查询使用频率：对候选题目的 ID 列表做一次 WHERE IN 查询
        // 再按传入题目 ID 分组聚合，避免 N+1 问题
        var questionIds = candidatesByQuestion.Keys.ToList();
        // A question can have several content-source rows; all are fetched in one WHERE IN query
        // over the candidate ids.
        var contentSource = await _db.Queryable<TestQuestionContentSource>()
            .Where(x => questionIds.Contains(x.TestQuestionId))
            .Select(x => new { x.TestQuestionId, x.UseTimes })
            .ToListAsync(ct);
        // When a question has several rows, only the UseTimes of the first row in the group is
        // kept.
        var useTimesMap = contentSource
            .GroupBy(x => x.TestQuestionId)
            .ToDictionary(g => g.Key, g => g.First().UseTimes);

        // 2.4 使用频率过滤 + 回填 UseTimes
        var pool = new IntelligentPaperCandidatePool { SelectedPointIds = selectedPointSet };
        foreach (var kvp in candidatesByQuestion)
        {
            // A question with no content-source row is treated as used zero times when checked
            // against the frequency setting.
            var useTimes = useTimesMap.GetValueOrDefault(kvp.Key, 0);
            // A rejected question is left out of both CandidatesByType and PointsByQuestion, so
            // the engine never sees it.
            if (!UseFrequencyThresholds.IsMatch(request.UseFrequency, useTimes))
            {
                continue;
            }

            kvp.Value.UseTimes = useTimes;

            // Candidates are bucketed by type id; each type's list is created the first time a
            // question of that type passes the filter.
            if (!pool.CandidatesByType.TryGetValue(kvp.Value.TestQuestionTypeId, out var list))
            {
                list = [];
                pool.CandidatesByType[kvp.Value.TestQuestionTypeId] = list;
            }
            list.Add(kvp.Value);

            // 考点命中集合：供考点覆盖度计算
            pool.PointsByQuestion[kvp.Key] = pointsByQuestion[kvp.Key];
        }

        return pool;
    }

    /// <summary>
    /// 根据题号列表查询题目详情，构建与手动组卷一致的卡片 DTO 列表。
    /// 结果按题型排序号排序，题型内按难度升序。
    /// </summary>
    private async Task<List<ManualPaperQuestionDto>> BuildQuestionCardsAsync(
        List<long> questionIds,
        CancellationToken ct)
    {
        // An empty id list returns at once and issues no queries.
        if (questionIds.Count == 0)
        {
            return [];
        }

        // 1. 查审核表：题型、来源、难度
        var auditRows = await _db.Queryable<TestQuestionAudited>()
            .Where(x => questionIds.Contains(x.TestQuestionId))
            .Select(x => new { x.TestQuestionId, x.TestQuestionType, x.TestQuestionOrgin, x.DifficultyValue })
            .ToListAsync(ct);

        var auditMap = new Dictionary<long, (long TypeId, long OriginId, double Difficulty)>();
        foreach (var row in auditRows)
        {
            // TryAdd keeps the first audit row per question id and ignores any later duplicate.
            auditMap.TryAdd(row.TestQuestionId, (row.TestQuestionType, row.TestQuestionOrgin, row.DifficultyValue));
        }

        // 2. 内容表：获取题号、题目内容和使用次数
        var contentRows = await _db.Queryable<TestQuestionContentSource>()
            .Where(x => questionIds.Contains(x.TestQuestionId))
            .Select(x => new { x.TestQuestionId, x.QuestionNo, x.TestQuestionContent, x.UseTimes })
            .ToListAsync(ct);

        // As in the pool, when a question has several content rows, the first row of its group
        // supplies number, content and use count.
        var contentMap = contentRows
            .GroupBy(x => x.TestQuestionId)
            .ToDictionary(g => g.Key, g => g.First());

        // 3. 查题型字典 → 题型名
        var typeIds = auditMap.Values.Select(v => v.TypeId).Distinct().ToList();
        var typeNameMap = new Dictionary<long, string>();
        var typeSortMap = new Dictionary<long, int>();
        // The type dictionary query runs only when at least one type id is present.
        if (typeIds.Count > 0)
        {
            var typeRows = await _db.Queryable<TestQuestionType>()
                .Where(x => typeIds.Contains(x.Id))
                .Select(x => new { x.Id, x.QuestionType, x.SortOrder })
                .ToListAsync(ct);
            typeNameMap = typeRows.ToDictionary(x => x.Id, x => x.QuestionType ?? string.Empty);
            typeSortMap = typeRows.ToDictionary(x => x.Id, x => x.SortOrder);
        }

        // 4. 查来源字典 → 来源名
        var originIds = auditMap.Values.Select(v => v.OriginId).Distinct().ToList();
        var originNameMap = new Dictionary<long, string>();
        // The origin dictionary query likewise runs only when there are origin ids.
        if (originIds.Count > 0)
        {
            var originRows = await _db.Queryable<TestQuestionOrgin>()
                .Where(x => originIds.Contains(x.Id))
                .Select(x => new { x.Id, x.QuestionOrgin })
                .ToListAsync(ct);
            originNameMap = originRows.ToDictionary(x => x.Id, x => x.QuestionOrgin ?? string.Empty);
        }

        // 5. 按遗传算法返回的题号依次构建 ManualPaperQuestionDto 列表
        var cards = new List<ManualPaperQuestionDto>(questionIds.Count);
        foreach (var id in questionIds)
        {
            // Only a missing audit row drops a question. Missing content, type or origin rows just
            // leave the number and preview null, the use count 0, and the names empty.
            if (!auditMap.TryGetValue(id, out var audit))
            {
                _logger.LogWarning("智能组卷命中题目 {Id} 在审核表中无记录，已跳过", id);
                continue;
            }

            contentMap.TryGetValue(id, out var content);
            typeNameMap.TryGetValue(audit.TypeId, out var typeName);
            originNameMap.TryGetValue(audit.OriginId, out var originName);

            cards.Add(new ManualPaperQuestionDto
            {
                TestQuestionId = id,
                QuestionNo = content?.QuestionNo,
                ContentPreview = TruncateContent(content?.TestQuestionContent),
                DifficultyValue = audit.Difficulty,
                UseTimes = content?.UseTimes ?? 0,
                TestQuestionTypeId = audit.TypeId,
                TestQuestionOrginId = audit.OriginId,
                QuestionTypeName = typeName ?? string.Empty,
                QuestionOrginName = originName ?? string.Empty
            });
        }

        // 6. 按题型排序号排序，题型内按难度升序
        cards.Sort((a, b) =>
        {
            // A type with no sort order sorts last via int.MaxValue. Types sharing a sort order
            // are separated by type id, then difficulty ascending; for example sort orders 1,1,2
            // with type ids 7,3 put type 3's questions before type 7's.
            var sortCompare = typeSortMap.GetValueOrDefault(a.TestQuestionTypeId, int.MaxValue)
                .CompareTo(typeSortMap.GetValueOrDefault(b.TestQuestionTypeId, int.MaxValue));
            if (sortCompare != 0) return sortCompare;
            var typeCompare = a.TestQuestionTypeId.CompareTo(b.TestQuestionTypeId);
            return typeCompare != 0 ? typeCompare : a.DifficultyValue.CompareTo(b.DifficultyValue);
        });

        return cards;
    }

    /// <summary>生成题型统计文本，如 "单选 20 题　多选 10 题　判断 5 题"</summary>
    private static string BuildTypeStatsText(List<ManualPaperQuestionDto> questions)
    {
        // Groups appear in first-seen order of the already sorted cards; blank type names are
        // merged under the uncategorized label, and groups are joined by a full-width space.
        return string.Join("　",
            questions.GroupBy(q => string.IsNullOrWhiteSpace(q.QuestionTypeName) ? "未分类" : q.QuestionTypeName)
                     .Select(g => $"{g.Key} {g.Count()} 题"));
    }

    /// <summary>
    /// 截取题目内容预览（前 80 字符），去掉换行与制表符。
    /// </summary>
    private static string? TruncateContent(string? content)
    {
        // Null or whitespace-only content yields null rather than an empty string.
        if (string.IsNullOrWhiteSpace(content)) return null;

        // Each CR, LF and tab becomes one space, so "\r\n" turns into two spaces. The length check
        // counts UTF-16 code units.
        var cleaned = content.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        return cleaned.Length > ContentPreviewLength
            ? cleaned[..ContentPreviewLength]
            : cleaned;
    }
}
