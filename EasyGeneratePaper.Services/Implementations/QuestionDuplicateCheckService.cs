/*
 * Finds imported questions that have not yet been duplicate-checked and compares each one against
 * the stored question contents. Each question gets at most one result row when a match scores
 * above the threshold, and every pending question is then marked as checked. For each question, a
 * key segment of its text narrows the source table with a substring query, and cosine similarity
 * is scored only on those candidates. Result rows and updated flags are kept in memory and written
 * in two batch calls after the loop. A second method counts questions still flagged as duplicates,
 * and both methods log and rethrow failures.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题目相似度查重服务，负责在导入完成后对新导入的题目进行标记与预计数。
/// </summary>
public sealed class QuestionDuplicateCheckService : IQuestionDuplicateCheckService
{
    /// <summary>
    /// 判定为重复题目的相似度阈值。
    /// </summary>
    public const double SimilarityThreshold = 0.85;

    /// <summary>
    /// Both methods use this repository: it supplies the pending work and receives the flag
    /// updates.
    /// </summary>
    private readonly IRepository<TestQuestionDuplicateCheck> _checkRepository;
    /// <summary>
    /// Only read here, with one query for each pending question that has a non-empty key segment.
    /// </summary>
    private readonly IRepository<TestQuestionContentSource> _sourceRepository;
    private readonly IRepository<TestQuestionDuplicateCheckResult> _resultRepository;
    private readonly ILogger<QuestionDuplicateCheckService> _logger;

    /// <summary>
    /// 构造 <see cref="QuestionDuplicateCheckService"/>。
    /// </summary>
    /// <param name="checkRepository">题目查重标记仓储。</param>
    /// <param name="sourceRepository">题目内容源仓储（用于读取“库中所有题目”）。</param>
    /// <param name="resultRepository">查重结果仓储。</param>
    /// <param name="logger">日志记录器。</param>
    public QuestionDuplicateCheckService(
        IRepository<TestQuestionDuplicateCheck> checkRepository,
        IRepository<TestQuestionContentSource> sourceRepository,
        IRepository<TestQuestionDuplicateCheckResult> resultRepository,
        ILogger<QuestionDuplicateCheckService> logger)
    {
        _checkRepository = checkRepository;
        _sourceRepository = sourceRepository;
        _resultRepository = resultRepository;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<QuestionDuplicateCheckSummaryDto> CheckDuplicatesAsync(IProgress<QuestionImportProgressDto>? progress = null)
    {
        var summary = new QuestionDuplicateCheckSummaryDto();

        // The catch logs and rethrows, so callers never get a partial summary, and nothing is
        // written if the failure comes before the batch calls.
        try
        {
            // 1. 查出所有需要查重的题目
            var pending = await _checkRepository.Queryable()
                .Where(x => x.IsDuplicateCheck == false)
                .ToListAsync();

            // Set before the early return, so an empty run reports a total of 0.
            summary.TotalCount = pending.Count;

            if (pending.Count == 0)
            {
                _logger.LogInformation("题目查重完成：无待查重题目");
                return summary;
            }

            var resultRecords = new List<TestQuestionDuplicateCheckResult>();
            // The capacity matches pending.Count because every pending question is added exactly
            // once.
            var updatedEntities = new List<TestQuestionDuplicateCheck>(pending.Count);
            var processed = 0;

            foreach (var question in pending)
            {
                // Incremented at the start of each pass, so progress counts run from 1 to N; with
                // 3 pending questions the reports are 1/3, 2/3 and 3/3.
                processed++;

                // This stays false when the key segment is empty or no candidate passes the
                // threshold, and the question is still marked as checked.
                var isDuplicate = false;

                // 2. 从题目内容中截取关键片段
                var keySegment = TextSimilarityCalculator.ExtractKeySegment(question.TestQuestionContent);

                // 3. 关键片段为空时跳过比对
                if (keySegment.Length > 0)
                {
                    // 4. 通过 Like 关键片段在题目内容源中查出疑似相似题，减少计算范围
                    var candidates = await _sourceRepository.Queryable()
                        .Where(s => s.TestQuestionContent != null && s.TestQuestionContent.Contains(keySegment))
                        .Select(s => new TestQuestionContentSource
                        {
                            TestQuestionId = s.TestQuestionId,
                            TestQuestionContent = s.TestQuestionContent
                        })
                        .ToListAsync();

                    // The database query has already filtered the candidates, so similarity is
                    // computed only on rows that contain the key segment.
                    foreach (var entry in candidates)
                    {
                        var similarity = TextSimilarityCalculator.CosineSimilarity(
                            question.TestQuestionContent,
                            entry.TestQuestionContent);

                        // Strictly greater: a similarity of exactly 0.85 is not a duplicate. Only
                        // the first candidate above the threshold is recorded, so candidate order
                        // decides which match is stored.
                        if (similarity > QuestionDuplicateCheckService.SimilarityThreshold)
                        {
                            // 5. 相似度大于阈值时，判定为重复题目
                            resultRecords.Add(new TestQuestionDuplicateCheckResult
                            {
                                DuplicateCheckTestQuestionId = question.TestQuestionId,
                                DatabaseTestQuestionId = entry.TestQuestionId,
                                SimilaryValue = similarity,
                            });
                            isDuplicate = true;
                            // Stops scoring the remaining candidates once a match is recorded.
                            break;
                        }
                    }
                }

                // 6. 更新当前查重记录的状态与重复标记（暂存实体，批量回写）
                question.IsDuplicateCheck = true;
                // A question that was never compared, because its key segment was empty, is stored
                // as checked and not duplicate, so later runs skip it.
                question.IsDuplicateTestQuestion = isDuplicate;
                updatedEntities.Add(question);

                // 7. 逐条完成后报告进度
                progress?.Report(new QuestionImportProgressDto
                {
                    Phase = QuestionProgressPhase.DuplicateChecking,
                    CompletedCount = processed,
                    TotalCount = pending.Count,
                });
            }

            // 批量写入相似结果
            if (resultRecords.Count > 0)
            {
                // Results are inserted before flags are updated; if the update fails, the next run
                // rechecks these questions and may insert duplicate result rows.
                await _resultRepository.InsertRangeAsync(resultRecords);
            }

            // 批量更新查重标记状态
            await _checkRepository.UpdateRangeAsync(updatedEntities);

            // Equals the number of duplicate questions because each question adds at most one
            // result.
            summary.DuplicateCount = resultRecords.Count;

            // Logs the same two counts that the summary carries.
            _logger.LogInformation("题目查重完成：共 {TotalCount} 题，判重 {DuplicateCount} 题",
                pending.Count, resultRecords.Count);

            return summary;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "题目查重失败");
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<int> GetDuplicateCountAsync()
    {
        // Unlike the check, this method reports no progress and writes nothing; a question is
        // counted only when both flags are true.
        try
        {
            // Counts flagged questions, not result rows; ConfirmAsNew clears the flag, so
            // confirmed-new questions drop out of this count.
            return await _checkRepository.Queryable()
                .Where(x => x.IsDuplicateCheck == true && x.IsDuplicateTestQuestion == true)
                .CountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "查询疑似重题数量失败");
            throw;
        }
    }
}
