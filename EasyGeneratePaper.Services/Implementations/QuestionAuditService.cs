/*
 * Manages the queue of questions awaiting review in TestQuestionDuplicateCheck. A pending row is
 * one that was duplicate-checked and not flagged as a duplicate, and the listing and count methods
 * use the same filter. AuditAsync moves a pending row into the bank in one transaction. It inserts
 * a TestQuestionContentSource row with a per-day sequence number and one TestQuestionAudited row
 * per selected test point, then removes the pending row. DeleteAsync discards a pending question
 * by removing its docx and pdf files first and then its row. Database failures are logged and
 * rethrown.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题目审核服务，基于 SqlSugar 操作数据库
/// </summary>
public sealed class QuestionAuditService : IQuestionAuditService
{
    /// <summary>
    /// Database client shared by every query and by the audit transaction.
    /// </summary>
    private readonly ISqlSugarClient _db;
    private readonly ILogger<QuestionAuditService> _logger;

    public QuestionAuditService(ISqlSugarClient db, ILogger<QuestionAuditService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// 获取待审核列表
    /// </summary>
    /// <param name="pageIndex">页码（从 1 开始）</param>
    /// <param name="pageSize">每页大小</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>分页后的待审核列表与总数</returns>
    public async Task<QuestionAuditPagedResultDto> GetPagedAsync(
        int pageIndex,
        int pageSize,
        CancellationToken ct = default)
    {
        try
        {
            // Defines "pending": already duplicate-checked and not marked as a duplicate.
            // GetPendingCountAsync repeats this filter, so the two must be kept in step.
            var baseQuery = _db.Queryable<TestQuestionDuplicateCheck>()
                .Where(x => !x.IsDuplicateTestQuestion && x.IsDuplicateCheck == true);

            // The total is taken over the whole filtered set before paging.
            var totalCount = await baseQuery.CountAsync();

            // Oldest submissions come first. When the count is 0, the page query is skipped and an
            // empty list is returned.
            var items = totalCount == 0
                ? []
                : await baseQuery
                    .OrderBy(x => x.InputDateTime, OrderByType.Asc)
                    .Select(x => new QuestionAuditItemDto
                    {
                        TestQuestionId = x.TestQuestionId,
                        InputDateTime = x.InputDateTime
                    })
                    .ToPageListAsync(pageIndex, pageSize);

            // pageIndex and pageSize are echoed back exactly as passed. TotalPages rounds up, so
            // 45 items at 20 per page gives 3, and a count of 0 gives 0.
            return new QuestionAuditPagedResultDto
            {
                Items = items,
                TotalCount = totalCount,
                PageIndex = pageIndex,
                PageSize = pageSize,
                TotalPages = totalCount == 0 ? 0 : (int)Math.Ceiling((double)totalCount / pageSize)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "分页查询待审核题目失败：PageIndex={PageIndex}, PageSize={PageSize}", pageIndex, pageSize);
            throw;
        }
    }

    /// <summary>
    /// 获取待审核总数
    /// </summary>
    /// <param name="ct">取消令牌</param>
    /// <returns>待审核题目总数</returns>
    public async Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        try
        {
            // Same pending filter as GetPagedAsync, returned as a bare count.
            return await _db.Queryable<TestQuestionDuplicateCheck>()
                .Where(x => !x.IsDuplicateTestQuestion && x.IsDuplicateCheck == true)
                .CountAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "查询待审核题目总数失败");
            throw;
        }
    }

    /// <summary>
    /// 提交审核：将待审核题目入库
    /// 数据流：TestQuestionDuplicateCheck → TestQuestionContentSource + TestQuestionAudited（每考点一条）
    /// </summary>
    /// <param name="submission">审核提交数据</param>
    /// <param name="ct">取消令牌</param>
    public async Task AuditAsync(AuditSubmissionDto submission, CancellationToken ct = default)
    {
        // A null submission throws before the try block, so it is not logged as an audit failure.
        ArgumentNullException.ThrowIfNull(submission);

        // At least one test point is required, because each point becomes one audited row. This
        // check also throws before the try block and is not logged.
        if (submission.SelectedTestPointIds == null || submission.SelectedTestPointIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个考点");
        }

        try
        {
            // The bank insert, the test point rows and the removal of the pending row commit
            // together or not at all; a failure comes back in the result and is rethrown here.
            var tran = await _db.Ado.UseTranAsync(async () =>
            {
                // Cancellation is checked once, at the start of the transaction. A throw here
                // marks the transaction as failed, and that failure is rethrown after it.
                ct.ThrowIfCancellationRequested();

                // 读取待审核记录
                var check = await _db.Queryable<TestQuestionDuplicateCheck>()
                    .Where(x => x.TestQuestionId == submission.TestQuestionId)
                    .FirstAsync();

                // An unknown ID throws inside the transaction, so nothing is written and the error
                // surfaces through tran below.
                if (check == null)
                {
                    throw new InvalidOperationException($"待审核题目不存在：{submission.TestQuestionId}");
                }

                // One timestamp serves as CreateTime on every inserted row and as the date prefix
                // of the question number.
                var now = DateTime.Now;
                // The number is computed inside the transaction from the current daily maximum in
                // TestQuestionContentSource.
                var questionNo = await GenerateQuestionNoAsync(now, ct);

                // 插入题库题目表（TestQuestionContentSource）
                await _db.Insertable(new TestQuestionContentSource
                {
                    TestQuestionContent = check.TestQuestionContent,
                    TestQuestionId = submission.TestQuestionId,
                    TestQuestionType = submission.TestQuestionTypeId,
                    TestQuestionOrgin = submission.TestQuestionOrginId,
                    DifficultyValue = submission.DifficultyValue,
                    UseTimes = 0,
                    CreateTime = now,
                    QuestionNo = questionNo
                }).ExecuteCommandAsync();

                // 批量插入考点映射表（每考点一条）
                var auditedRows = submission.SelectedTestPointIds.Select(pointId => new TestQuestionAudited
                {
                    TestQuestionId = submission.TestQuestionId,
                    TestPointId = pointId,
                    TestQuestionOrgin = submission.TestQuestionOrginId,
                    DifficultyValue = submission.DifficultyValue,
                    UseTimes = 0,
                    TestQuestionType = submission.TestQuestionTypeId,
                    CreateTime = now
                }).ToList();

                // All test-point rows go in one insert. A point ID listed twice yields two rows.
                await _db.Insertable(auditedRows).ExecuteCommandAsync();

                // 删除待审核记录
                await _db.Deleteable<TestQuestionDuplicateCheck>()
                    .Where(x => x.TestQuestionId == submission.TestQuestionId)
                    .ExecuteCommandAsync();
            });
            // UseTranAsync reports the failure in its result instead of throwing, so it is
            // rethrown here to reach the catch and the caller.
            if (!tran.IsSuccess)
            {
                // Prefers the original exception, and falls back to a generic one when the result
                // carries none.
                throw tran.ErrorException ?? new InvalidOperationException("题目入库事务失败");
            }

            // Logged only after the transaction has reported success.
            _logger.LogInformation(
                "题目入库成功：TestQuestionId={TestQuestionId}, 考点数={PointCount}, 题型={TypeId}, 来源={OrginId}, 难度={Difficulty}",
                submission.TestQuestionId,
                submission.SelectedTestPointIds.Count,
                submission.TestQuestionTypeId,
                submission.TestQuestionOrginId,
                submission.DifficultyValue);
        }
        catch (Exception ex)
        {
            // Covers transaction failures and errors thrown outside the transaction inside this
            // try block, then rethrows them.
            _logger.LogError(ex,
                "题目入库失败：TestQuestionId={TestQuestionId}",
                submission.TestQuestionId);
            throw;
        }
    }

    /// <summary>
    /// 删除待审核题目（物理删除 DuplicateCheck 表记录，同步清理临时文件）
    /// 避免孤儿文件堆积，文件删除失败不抛出异常
    /// </summary>
    /// <param name="testQuestionId">题目 ID</param>
    /// <param name="ct">取消令牌</param>
    public async Task DeleteAsync(long testQuestionId, string? baseDirectory = null, CancellationToken ct = default)
    {
        // 同步清理 ExerciseBank 与 PDF 临时文件（无论 DB 删除成功与否）
        // 目录约定：ExerciseBank / PDF，文件 -> {testQuestionId}题目.docx|答案.docx 与 {testQuestionId}题目.pdf|答案.pdf
        var root = ResolveBaseDirectory(baseDirectory);
        // Files are removed before the database delete and whatever its outcome, so a failed or
        // cancelled row delete still leaves these four files gone. Only these four paths are
        // touched.
        TryDeleteFile(System.IO.Path.Combine(root, "ExerciseBank", $"{testQuestionId}题目.docx"));
        TryDeleteFile(System.IO.Path.Combine(root, "ExerciseBank", $"{testQuestionId}答案.docx"));
        TryDeleteFile(System.IO.Path.Combine(root, "PDF", "Question", $"{testQuestionId}题目.pdf"));
        TryDeleteFile(System.IO.Path.Combine(root, "PDF", "Answer", $"{testQuestionId}答案.pdf"));
        try
        {
            // Cancellation is checked only after the files have already been deleted.
            ct.ThrowIfCancellationRequested();

            // Deleting an ID that has no pending row affects nothing and still logs success.
            await _db.Deleteable<TestQuestionDuplicateCheck>()
                .Where(x => x.TestQuestionId == testQuestionId)
                .ExecuteCommandAsync();

            _logger.LogInformation("删除待审核题目成功：TestQuestionId={TestQuestionId}", testQuestionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除待审核题目失败：TestQuestionId={TestQuestionId}", testQuestionId);
            throw;
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values fall back to the process base directory.
    /// </summary>
    private static string ResolveBaseDirectory(string? baseDirectory)
    {
        if (!string.IsNullOrWhiteSpace(baseDirectory))
        {
            return baseDirectory;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// 生成题目序号（格式：yyyyMMdd + 6位序号）
    /// 查询当天最大的 QuestionNo 并 +1，保证唯一性
    /// </summary>
    private async Task<string> GenerateQuestionNoAsync(DateTime date, CancellationToken ct)
    {
        // The prefix is the eight-digit date, and the number is the prefix plus a six-digit
        // sequence, 14 characters in all.
        var prefix = date.ToString("yyyyMMdd");
        // Ordering the strings in descending order finds the highest sequence for the day, because
        // every well-formed number has the same fixed width.
        var maxNo = await _db.Queryable<TestQuestionContentSource>()
            .Where(x => x.QuestionNo != null && x.QuestionNo.StartsWith(prefix))
            .OrderByDescending(x => x.QuestionNo)
            .Select(x => x.QuestionNo)
            .FirstAsync(ct);

        // Starts at 1 when the day has no numbers yet or the stored maximum cannot be parsed.
        var seq = 1;
        // Only 14-character values are parsed, reading the digits after the date. For example, a
        // maximum of the prefix plus 000041 gives a seq of 42.
        if (maxNo is { Length: 14 } && int.TryParse(maxNo.AsSpan(8), out var maxSeq))
        {
            seq = maxSeq + 1;
        }

        // D6 left-pads with zeros, so 42 becomes 000042.
        return prefix + seq.ToString("D6");
    }

    /// <summary>
    /// 删除文件（失败不影响主流程）
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            // A missing file is a no-op rather than an error.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are swallowed, and any other exception propagates to the
            // caller.
            _logger.LogWarning(ex, "删除文件失败（可忽略）：{Path}", path);
        }
    }
}
