/*
 * Backs a question-correction view of the TestQuestionContentSource table through SqlSugar. It
 * offers a paged keyword search, a detail lookup that gathers knowledge-point, type and origin
 * texts from related tables, a reverse audit and a delete. Reverse audit and delete run their
 * database commands in one Ado.UseTranAsync transaction and turn a failed result into a thrown
 * exception. Each public method wraps its database work in a try that logs the arguments and
 * rethrows. Delete also removes the question's files under a base directory before touching the
 * database, and file errors there are only logged as warnings.
 */
using System;
using System.Collections.Generic;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题目纠错服务。
/// </summary>
public sealed class QuestionCorrectionService : IQuestionCorrectionService
{
    /// <summary>
    /// Shared by every method; the transaction bodies issue their queries and commands through this
    /// same client.
    /// </summary>
    private readonly ISqlSugarClient _db;
    private readonly ILogger<QuestionCorrectionService> _logger;

    public QuestionCorrectionService(
        ISqlSugarClient db,
        ILogger<QuestionCorrectionService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Counts the filtered rows first, then fetches one page sorted newest CreateTime first,
    /// projected to id, number and time only. A null, empty or whitespace keyword applies no
    /// filter.
    /// </summary>
    public async Task<QuestionCorrectionPagedResultDto> SearchPagedAsync(
        QuestionCorrectionSearchMode mode,
        string? keyword,
        int pageIndex,
        int pageSize,
        CancellationToken ct = default)
    {
        try
        {
            var query = _db.Queryable<TestQuestionContentSource>();

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Trimmed so surrounding spaces typed by the user do not become part of the
                // Contains match.
                var kw = keyword.Trim();

                // Any mode other than QuestionNo searches the question content; QuestionNo matches
                // against the QuestionNo column.
                query = mode switch
                {
                    QuestionCorrectionSearchMode.QuestionNo =>
                        query.Where(x => x.QuestionNo != null && x.QuestionNo.Contains(kw)),

                    _ =>
                        query.Where(x => x.TestQuestionContent != null && x.TestQuestionContent.Contains(kw))
                };
            }

            // The count uses the same filtered query that is paged below; when it is 0 the page
            // query is skipped and an empty list is returned.
            var totalCount = await query.CountAsync(ct);

            var items = totalCount == 0
                ? new List<QuestionCorrectionItemDto>()
                : await query
                    .OrderByDescending(x => x.CreateTime)
                    .Select(x => new QuestionCorrectionItemDto
                    {
                        TestQuestionId = x.TestQuestionId,
                        QuestionNo = x.QuestionNo,
                        CreateTime = x.CreateTime
                    })
                    .ToPageListAsync(pageIndex, pageSize);

            // pageIndex and pageSize are echoed back as given. Example: 25 matching rows with
            // pageSize 10 gives Ceiling(2.5) = 3 TotalPages.
            return new QuestionCorrectionPagedResultDto
            {
                Items = items,
                TotalCount = totalCount,
                PageIndex = pageIndex,
                PageSize = pageSize,
                TotalPages = totalCount == 0
                    ? 0
                    : (int)Math.Ceiling(totalCount / (double)pageSize)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "分页查询题目纠错列表失败：Mode={Mode}, Keyword={Keyword}, PageIndex={PageIndex}, PageSize={PageSize}",
                mode,
                keyword,
                pageIndex,
                pageSize);

            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Returns null only when no content row exists; otherwise it runs up to four more queries and
    /// fills missing texts with empty strings.
    /// </summary>
    public async Task<QuestionCorrectionInfoDto?> GetInfoAsync(
        long testQuestionId,
        CancellationToken ct = default)
    {
        try
        {
            var source = await _db.Queryable<TestQuestionContentSource>()
                .Where(x => x.TestQuestionId == testQuestionId)
                .FirstAsync(ct);

            if (source is null)
            {
                return null;
            }

            /*
             * 先查审核记录获取知识点 ID，再查知识点树获取文本。
             * 多个知识点用 / 拼接。
             */
            var testPointIds = await _db.Queryable<TestQuestionAudited>()
                .Where(x => x.TestQuestionId == testQuestionId)
                .OrderBy(x => x.Id)
                .Select(x => x.TestPointId)
                .ToListAsync(ct);

            var pointTexts = new List<string>();

            if (testPointIds.Count > 0)
            {
                // Distinct keeps first-occurrence order, and the loop below walks this list, so
                // texts follow audited-row Id order rather than the order the tree query returns.
                // Example: ids [7, 3, 7] become [7, 3] and give "text7/text3".
                var distinctIds = testPointIds.Distinct().ToList();

                var nodes = await _db.Queryable<TestPointTree>()
                    .Where(x => distinctIds.Contains(x.Id))
                    .ToListAsync(ct);

                var nodeMap = nodes.ToDictionary(
                        n => n.Id,
                        n => n.NodeText);

                foreach (var pointId in distinctIds)
                {
                    // Ids with no tree node or with blank text are dropped, so the joined string
                    // never has empty segments between slashes.
                    if (nodeMap.TryGetValue(pointId, out var text) &&
                        !string.IsNullOrWhiteSpace(text))
                    {
                        pointTexts.Add(text);
                    }
                }
            }

            // FirstAsync yields null when no type row matches; the null is turned into an empty
            // string in the result.
            var typeText = await _db.Queryable<TestQuestionType>()
                .Where(x => x.Id == source.TestQuestionType)
                .Select(x => x.QuestionType)
                .FirstAsync(ct);

            var originText = await _db.Queryable<TestQuestionOrgin>()
                .Where(x => x.Id == source.TestQuestionOrgin)
                .Select(x => x.QuestionOrgin)
                .FirstAsync(ct);

            // Two point texts "A" and "B" give "A/B"; no audited rows give an empty string.
            return new QuestionCorrectionInfoDto
            {
                TestPointText = string.Join("/", pointTexts),
                QuestionTypeText = typeText ?? string.Empty,
                QuestionOrginText = originText ?? string.Empty,
                DifficultyValue = source.DifficultyValue
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "查询题目纠错信息失败：TestQuestionId={TestQuestionId}",
                testQuestionId);

            throw;
        }
    }

    /// <summary>
    /// Inside one transaction, copies the question content into a new TestQuestionDuplicateCheck
    /// row and then deletes the content-source and audited rows for this id.
    /// </summary>
    public async Task ReverseAuditAsync(
        long testQuestionId,
        CancellationToken ct = default)
    {
        try
        {
            var tran = await _db.Ado.UseTranAsync(async () =>
            {
                // Cancellation is checked once, at the start of the transaction body.
                ct.ThrowIfCancellationRequested();

                /*
                 * 1. 获取题干。
                 * 2. 插入查重记录。
                 * 3. 删除题目内容。
                 * 4. 删除审核记录。
                 */
                var source = await _db.Queryable<TestQuestionContentSource>()
                    .Where(x => x.TestQuestionId == testQuestionId)
                    .FirstAsync();

                // Throwing here rolls back the transaction; the failed result is rethrown below and
                // logged and rethrown by the outer catch.
                if (source is null)
                {
                    // Throwing inside the body rolls back; UseTranAsync then reports failure
                    // through tran, which is rethrown below.
                    throw new InvalidOperationException($"题目不存在：{testQuestionId}");
                }

                var now = DateTime.Now;

                // The insert comes before the deletes because it needs source.TestQuestionContent;
                // all three commands commit or roll back together.
                await _db.Insertable(new TestQuestionDuplicateCheck
                {
                    TestQuestionId = testQuestionId,
                    InputDateTime = now,
                    TestQuestionContent = source.TestQuestionContent,
                    IsToXPS = false,
                    IsToHtml = true,
                    IsDuplicateCheck = true,
                    IsDuplicateTestQuestion = false
                }).ExecuteCommandAsync();

                await _db.Deleteable<TestQuestionContentSource>()
                    .Where(x => x.TestQuestionId == testQuestionId)
                    .ExecuteCommandAsync();

                await _db.Deleteable<TestQuestionAudited>()
                    .Where(x => x.TestQuestionId == testQuestionId)
                    .ExecuteCommandAsync();
            });
            // UseTranAsync reports failure in its result instead of throwing, so this converts it,
            // with a generic exception when ErrorException is null.
            if (!tran.IsSuccess)
            {
                throw tran.ErrorException ?? new InvalidOperationException("撤销审核事务失败");
            }

            _logger.LogInformation(
                "撤销审核成功：TestQuestionId={TestQuestionId}",
                testQuestionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "撤销审核失败：TestQuestionId={TestQuestionId}",
                testQuestionId);

            throw;
        }
    }

    /// <summary>
    /// Removes the question's files first, then deletes its content-source and audited rows in one
    /// transaction. Example: id 42 targets &lt;base&gt;/ExerciseBank/42题目.docx and 42答案.docx plus
    /// the HTML artifact paths.
    /// </summary>
    public async Task DeleteAsync(
        long testQuestionId,
        string? baseDirectory = null,
        CancellationToken ct = default)
    {
        var resolvedBaseDirectory = ResolveBaseDirectory(baseDirectory);

        TryDeleteFile(Path.Combine(resolvedBaseDirectory, "ExerciseBank", $"{testQuestionId}题目.docx"));
        TryDeleteFile(Path.Combine(resolvedBaseDirectory, "ExerciseBank", $"{testQuestionId}答案.docx"));

        // Each returned path goes through TryDeleteFile, which handles both files and directories.
        foreach (var path in HtmlFilePaths.GetHtmlArtifactPaths(resolvedBaseDirectory, testQuestionId))
        {
            TryDeleteFile(path);
        }

        try
        {
            // Deleting rows that do not exist runs without error, so an unknown id still reports
            // success.
            var tran = await _db.Ado.UseTranAsync(async () =>
            {
                ct.ThrowIfCancellationRequested();

                await _db.Deleteable<TestQuestionContentSource>()
                    .Where(x => x.TestQuestionId == testQuestionId)
                    .ExecuteCommandAsync();

                await _db.Deleteable<TestQuestionAudited>()
                    .Where(x => x.TestQuestionId == testQuestionId)
                    .ExecuteCommandAsync();
            });
            if (!tran.IsSuccess)
            {
                throw tran.ErrorException ?? new InvalidOperationException("删除题目事务失败");
            }

            _logger.LogInformation(
                "删除题目成功：TestQuestionId={TestQuestionId}",
                testQuestionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "删除题目失败：TestQuestionId={TestQuestionId}",
                testQuestionId);

            throw;
        }
    }

    /// <summary>
    /// Null, empty or whitespace falls back to AppContext.BaseDirectory, the application's base
    /// folder.
    /// </summary>
    private static string ResolveBaseDirectory(string? baseDirectory)
    {
        return string.IsNullOrWhiteSpace(baseDirectory)
            ? AppContext.BaseDirectory
            : baseDirectory;
    }

    /// <summary>
    /// Checks for a file first, then a directory, which is removed with all its contents; a path
    /// that is neither does nothing. Only IOException and UnauthorizedAccessException are
    /// swallowed; other exceptions propagate to DeleteAsync, which calls this outside its try.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 文件正在被打开或权限不足时，不阻断主流程。
            _logger.LogWarning(ex, "删除文件/目录失败（可忽略）：{Path}", path);
        }
    }
}
