/*
 * Drives a one-at-a-time review of suspected duplicate questions, taking pending result rows in Id
 * order. GetNextPendingAsync returns the lowest-Id result with HTML preview paths for the bank
 * question and the incoming question; the HTML is generated on demand from the docx, and a .doc is
 * converted to docx first when needed. ConfirmAsNewAsync deletes the result row and marks the
 * incoming question's check record as not a duplicate. ConfirmAsDuplicateAsync deletes the
 * incoming question's split docx files and HTML artifacts, then its result and check rows. File
 * failures are logged and ignored, while repository failures are logged and rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using EasyGeneratePaper.Services.Common;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 疑似重题逐题确认服务，管理待确认清单并支持“新题入库 / 确认重题”两种操作。
/// </summary>
public sealed class QuestionDuplicateCheckReviewService : IQuestionDuplicateCheckReviewService
{
    /// <summary>
    /// Each row pairs a bank question with an incoming question and a similarity value; the number
    /// of rows is the pending count.
    /// </summary>
    private readonly IRepository<TestQuestionDuplicateCheckResult> _resultRepository;
    /// <summary>
    /// Check records are looked up and deleted by the incoming question's id.
    /// </summary>
    private readonly IRepository<TestQuestionDuplicateCheck> _checkRepository;
    private readonly IDocxToHtmlConverter _converter;
    private readonly IDocToDocxConverter _docToDocxConverter;
    private readonly ILogger<QuestionDuplicateCheckReviewService> _logger;

    /// <summary>
    /// 构造 <see cref="QuestionDuplicateCheckReviewService"/>。
    /// </summary>
    public QuestionDuplicateCheckReviewService(
        IRepository<TestQuestionDuplicateCheckResult> resultRepository,
        IRepository<TestQuestionDuplicateCheck> checkRepository,
        IDocxToHtmlConverter converter,
        IDocToDocxConverter docToDocxConverter,
        ILogger<QuestionDuplicateCheckReviewService> logger)
    {
        _resultRepository = resultRepository;
        _checkRepository = checkRepository;
        _converter = converter;
        _docToDocxConverter = docToDocxConverter;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<QuestionDuplicateReviewItemDto?> GetNextPendingAsync(
        string? baseDirectory = null,
        CancellationToken ct = default)
    {
        var root = ResolveBaseDirectory(baseDirectory);
        try
        {
            // When the table is empty, this yields null and the method returns null without
            // converting anything.
            var first = await _resultRepository.Queryable()
                .OrderBy(x => x.Id)
                .FirstAsync();
            if (first is null)
            {
                return null;
            }

            // A separate count that includes the item being returned: with five rows, PendingCount
            // is 5 while the first row is shown.
            var pendingCount = await _resultRepository.Queryable().CountAsync();
            // Either preview path may be null when no source file exists or conversion fails; the
            // DTO is still returned, so one missing preview does not block the review.
            var existingHtml = await EnsureQuestionHtmlAsync(first.DatabaseTestQuestionId, root, ct).ConfigureAwait(false);
            var pendingHtml = await EnsureQuestionHtmlAsync(first.DuplicateCheckTestQuestionId, root, ct).ConfigureAwait(false);

            return new QuestionDuplicateReviewItemDto
            {
                ResultId = first.Id,
                DatabaseTestQuestionId = first.DatabaseTestQuestionId,
                DuplicateCheckTestQuestionId = first.DuplicateCheckTestQuestionId,
                SimilaryValue = first.SimilaryValue,
                ExistingHtmlPath = existingHtml,
                PendingHtmlPath = pendingHtml,
                PendingCount = pendingCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取待确认相似题失败");
            throw;
        }
    }

    /// <inheritdoc />
    public async Task ConfirmAsNewAsync(
        long resultId,
        long duplicateCheckTestQuestionId,
        CancellationToken ct = default)
    {
        try
        {
            // The result row is deleted before the check record is updated, so a failed update
            // still leaves this pair removed from the pending list.
            await _resultRepository.DeleteAsync(resultId);
            var check = await _checkRepository.GetByIdAsync(duplicateCheckTestQuestionId);
            if (check is not null)
            {
                check.IsDuplicateTestQuestion = false;
                await _checkRepository.UpdateAsync(check);
            }
            else
            {
                // A missing check record is only logged; the deleted result row is not restored.
                _logger.LogWarning("新题入库：题目缓存记录不存在，跳过状态回写：{TestQuestionId}", duplicateCheckTestQuestionId);
            }

            _logger.LogInformation("新题入库确认完成：ResultId={ResultId}, TestQuestionId={TestQuestionId}",
                resultId, duplicateCheckTestQuestionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "新题入库确认失败：ResultId={ResultId}", resultId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task ConfirmAsDuplicateAsync(
        long resultId,
        long duplicateCheckTestQuestionId,
        string? baseDirectory = null,
        CancellationToken ct = default)
    {
        var root = ResolveBaseDirectory(baseDirectory);
        try
        {
            // 删除导入时分割生成的 docx
            TryDeleteFile(Path.Combine(root, "ExerciseBank", $"{duplicateCheckTestQuestionId}题目.docx"));
            TryDeleteFile(Path.Combine(root, "ExerciseBank", $"{duplicateCheckTestQuestionId}答案.docx"));

            // 委托 HtmlFilePaths 的统一枚举方法，删除该题的全部 HTML 产物。
            foreach (var htmlPath in HtmlFilePaths.GetHtmlArtifactPaths(root, duplicateCheckTestQuestionId))
            {
                // TryDeleteFile also deletes directories recursively, so any artifact path that
                // names a folder is cleared as well.
                TryDeleteFile(htmlPath);
            }

            // Database rows are deleted only after the file cleanup; since file errors are
            // swallowed, they never prevent these deletes.
            await _resultRepository.DeleteAsync(resultId);
            await _checkRepository.DeleteAsync(duplicateCheckTestQuestionId);

            _logger.LogInformation("重题丢弃确认完成：ResultId={ResultId}, TestQuestionId={TestQuestionId}",
                resultId, duplicateCheckTestQuestionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重题丢弃确认失败：ResultId={ResultId}", resultId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        try
        {
            // The same row count that GetNextPendingAsync reports as PendingCount.
            return await _resultRepository.Queryable().CountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "查询待确认相似题总数失败");
            throw;
        }
    }

    /// <summary>
    /// 确保指定题目的 HTML 文件存在：HTML → docx(.doc 先转) → HTML。
    /// </summary>
    private async Task<string?> EnsureQuestionHtmlAsync(
        long testQuestionId,
        string root,
        CancellationToken ct)
    {
        // Looks first for a cached HTML file, then for the docx, and last for a .doc that it
        // converts to docx.
        var htmlPath = HtmlFilePaths.QuestionHtmlPath(root, testQuestionId);
        if (File.Exists(htmlPath))
        {
            return htmlPath;
        }

        var docxPath = Path.Combine(root, "ExerciseBank", $"{testQuestionId}题目.docx");
        if (!File.Exists(docxPath))
        {
            // docx 不存在时尝试由 .doc 转换得到 docx。
            var docPath = Path.Combine(root, "ExerciseBank", $"{testQuestionId}题目.doc");
            if (!File.Exists(docPath))
            {
                _logger.LogWarning("题目 {TestQuestionId} 的 HTML、docx 与 doc 均不存在，无法预览", testQuestionId);
                return null;
            }

            try
            {
                // The docx's directory must exist before the converter can write into it.
                Directory.CreateDirectory(Path.GetDirectoryName(docxPath)!);
                await _docToDocxConverter.ConvertAsync(docPath, docxPath, ct).ConfigureAwait(false);
                // The converter can return without producing output, so the file is checked
                // explicitly rather than trusting the call.
                if (!File.Exists(docxPath))
                {
                    _logger.LogWarning("题目 {TestQuestionId} doc 转 docx 后文件仍不存在", testQuestionId);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation, becomes a null preview rather than a
                // failed review.
                _logger.LogWarning(ex, "题目 {TestQuestionId} doc 转 docx 失败，预览降级", testQuestionId);
                return null;
            }
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
            // Writes the HTML to htmlPath, so the next call for this question returns early at the
            // existence check.
            await _converter.ConvertAsync(docxPath, htmlPath, ct).ConfigureAwait(false);
            if (File.Exists(htmlPath))
            {
                return htmlPath;
            }

            _logger.LogWarning("题目 {TestQuestionId} docx 转 HTML 后文件仍不存在", testQuestionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "题目 {TestQuestionId} 按需 docx 转 HTML 失败，预览降级", testQuestionId);
        }

        return null;
    }

    private static string ResolveBaseDirectory(string? baseDirectory)
    {
        // 未显式给出时回退到程序启动目录
        return string.IsNullOrWhiteSpace(baseDirectory)
            ? AppContext.BaseDirectory
            : baseDirectory;
    }

    /// <summary>
    /// A path that is neither an existing file nor a directory is ignored; only IO and access
    /// errors are logged and swallowed.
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
            _logger.LogWarning(ex, "删除文件/目录失败（可忽略）：{Path}", path);
        }
    }
}
