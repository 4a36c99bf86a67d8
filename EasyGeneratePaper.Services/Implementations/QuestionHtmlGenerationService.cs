/*
 * Converts the question and answer .docx files for a list of question ids to HTML in one batch,
 * reports progress along the way, and then sets IsToHtml on each question whose two documents both
 * converted. ConvertAsync builds the file pairs, hands them to the converter, and collects the
 * failed source paths into a case-insensitive set. It then calls MarkConvertedAsync for each id
 * that has neither path in that set. Cancellation and other errors after the argument checks are
 * logged and not rethrown, so the caller's task completes normally in those cases.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题目文档 HTML 批量生成服务实现。
/// </summary>
public sealed class QuestionHtmlGenerationService : IQuestionHtmlGenerationService
{
    private readonly IDocxToHtmlConverter _converter;
    private readonly IRepository<TestQuestionDuplicateCheck> _repository;
    private readonly ILogger<QuestionHtmlGenerationService> _logger;

    /// <summary>
    /// 初始化 <see cref="QuestionHtmlGenerationService"/> 的新实例。
    /// </summary>
    /// <param name="converter">docx 转 HTML 转换器。</param>
    /// <param name="repository">题目查重记录仓储。</param>
    /// <param name="logger">日志记录器。</param>
    public QuestionHtmlGenerationService(
        IDocxToHtmlConverter converter,
        IRepository<TestQuestionDuplicateCheck> repository,
        ILogger<QuestionHtmlGenerationService> logger)
    {
        _converter = converter;
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// 对给定试题 Id 集合执行 docx 到 HTML 的批量转换，并在成功后回写 IsToHtml。
    /// </summary>
    /// <param name="testQuestionIds">需要转换的试题 Id 集合。</param>
    /// <param name="baseDirectory">应用根目录。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度报告接口。</param>
    public async Task ConvertAsync(
        IReadOnlyList<long> testQuestionIds,
        string baseDirectory,
        CancellationToken ct = default,
        IProgress<QuestionImportProgressDto>? progress = null)
    {
        // These checks sit outside the try, so bad arguments throw to the caller while later
        // failures are only logged.
        ArgumentNullException.ThrowIfNull(testQuestionIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);

        try
        {
            var bankDir = Path.Combine(baseDirectory, "ExerciseBank");
            var questionHtmlDir = Path.Combine(baseDirectory, "HTML", "Question");
            var answerHtmlDir = Path.Combine(baseDirectory, "HTML", "Answer");

            Directory.CreateDirectory(questionHtmlDir);
            Directory.CreateDirectory(answerHtmlDir);

            // Each id adds two entries, question then answer, hence the capacity of Count * 2; ids
            // [7, 9] give four files in the order 7 question, 7 answer, 9 question, 9 answer.
            var files = new List<DocxToHtmlFile>(testQuestionIds.Count * 2);
            foreach (var testQuestionId in testQuestionIds)
            {
                files.Add(new DocxToHtmlFile(
                    Path.Combine(bankDir, $"{testQuestionId}题目.docx"),
                    HtmlFilePaths.QuestionHtmlPath(baseDirectory, testQuestionId)));
                files.Add(new DocxToHtmlFile(
                    Path.Combine(bankDir, $"{testQuestionId}答案.docx"),
                    HtmlFilePaths.AnswerHtmlPath(baseDirectory, testQuestionId)));
            }

            // 转换进度：每完成 2 个文件（题目 1 + 答案 1）算 1 个试题完成
            var convertProgress = new Progress<int>(completedFiles =>
            {
                // (completedFiles + 1) / 2 rounds up, so 1 finished file reports 1 question and 3
                // files report 2; Math.Min keeps the reported count from going past TotalCount.
                progress?.Report(new QuestionImportProgressDto
                {
                    Phase = QuestionProgressPhase.ConvertingToHtml,
                    CompletedCount = Math.Min((completedFiles + 1) / 2, testQuestionIds.Count),
                    TotalCount = testQuestionIds.Count
                });
            });

            // 调用批量转换，返回转换失败的 docx 路径
            var failedPaths = await _converter.ConvertBatchAsync(files, ct, convertProgress)
                .ConfigureAwait(false);
            // Returned paths are matched against the paths rebuilt below; OrdinalIgnoreCase lets a
            // difference only in letter case still count as a failure.
            var failedSet = new HashSet<string>(failedPaths, StringComparer.OrdinalIgnoreCase);

            // 对于题目 docx 和答案 docx 都未失败的试题，逐条回写 IsToHtml
            foreach (var testQuestionId in testQuestionIds)
            {
                // Cancellation is checked between write-backs; ids already marked stay marked, and
                // the exception lands in the catch below.
                ct.ThrowIfCancellationRequested();

                // These must be built exactly as in the first loop, or the lookup in failedSet
                // would miss a failed file.
                var questionDocxPath = Path.Combine(bankDir, $"{testQuestionId}题目.docx");
                var answerDocxPath = Path.Combine(bankDir, $"{testQuestionId}答案.docx");

                // If either document fails, the id is skipped and its IsToHtml value is left as it
                // was.
                if (failedSet.Contains(questionDocxPath) || failedSet.Contains(answerDocxPath))
                {
                    continue;
                }

                await MarkConvertedAsync(testQuestionId).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run ends here with a warning, and the returned task still completes
            // normally.
            _logger.LogWarning("题目 HTML 转换被取消");
        }
        catch (Exception ex)
        {
            // 记录日志并静默结束
            _logger.LogError(ex, "题目 HTML 批量转换异常");
        }
    }

    /// <summary>
    /// 回写单条试题的 IsToHtml=true。
    /// </summary>
    private async Task MarkConvertedAsync(long testQuestionId)
    {
        // The question id is used directly as the key of the duplicate-check record.
        var entity = await _repository.GetByIdAsync(testQuestionId).ConfigureAwait(false);
        if (entity is null)
        {
            _logger.LogWarning("题目 {TestQuestionId} 已转换 HTML，但未找到对应记录，跳过 IsToHtml 回写", testQuestionId);
            return;
        }

        // The flag is only ever set to true here and never cleared.
        entity.IsToHtml = true;
        await _repository.UpdateAsync(entity).ConfigureAwait(false);
        _logger.LogInformation("题目 {TestQuestionId} 已转换 HTML 并回写 IsToHtml", testQuestionId);
    }
}
