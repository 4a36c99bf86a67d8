/*
 * Finds a preview HTML file for a single question's body document and creates it on demand when it
 * is missing. EnsureHtmlAsync resolves the root folder and delegates to EnsureSingleHtmlAsync.
 * That method reuses an existing HTML file; otherwise it converts a .doc to .docx if needed, runs
 * the .docx through the preprocessing pipeline, and converts the result to HTML. Each failure
 * along this path gives a null path instead of an exception. GetSourceFilePath uses the same rule
 * of preferring .docx over .doc to locate the source document.
 */
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

public sealed class QuestionHtmlService : IQuestionHtmlService
{
    private readonly IDocxToHtmlConverter _converter;
    private readonly IDocToDocxConverter _docToDocxConverter;
    private readonly IDocxPreprocessingPipeline _preprocessingPipeline;
    private readonly ILogger<QuestionHtmlService> _logger;

    public QuestionHtmlService(
        IDocxToHtmlConverter converter,
        IDocToDocxConverter docToDocxConverter,
        IDocxPreprocessingPipeline preprocessingPipeline,
        ILogger<QuestionHtmlService> logger)
    {
        _converter = converter;
        _docToDocxConverter = docToDocxConverter;
        _preprocessingPipeline = preprocessingPipeline;
        _logger = logger;
    }

    public async Task<QuestionHtmlResultDto> EnsureHtmlAsync(
        long testQuestionId,
        string? baseDirectory = null,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace baseDirectory falls back to AppContext.BaseDirectory.
        var root = ResolveBaseDirectory(baseDirectory);

        var questionHtml = await EnsureSingleHtmlAsync(testQuestionId, root, ct).ConfigureAwait(false);

        // QuestionHtmlPath is null whenever no preview could be produced, and callers must handle
        // that; no answer HTML is produced here.
        return new QuestionHtmlResultDto
        {
            QuestionHtmlPath = questionHtml
        };
    }

    /// <summary>题目原始文档路径解析：优先 .docx，没有再看 .doc；都没有返回 null。</summary>
    public string? GetSourceFilePath(long testQuestionId, string? baseDirectory = null)
    {
        var root = ResolveBaseDirectory(baseDirectory);
        var bankDir = Path.Combine(root, "ExerciseBank");
        var docx = Path.Combine(bankDir, $"{testQuestionId}题目.docx");
        // When both files exist, the .docx path wins and the .doc is never checked.
        if (File.Exists(docx)) return docx;
        var doc = Path.Combine(bankDir, $"{testQuestionId}题目.doc");
        return File.Exists(doc) ? doc : null;
    }

    /// <summary>
    /// 为单份 docx 确保 HTML 文件存在（已存在则复用，不存在则按需转换）。
    /// 任何异常或 HTML 缺失均返回 null 表示降级，方法永不向调用方抛异常。
    /// </summary>
    private async Task<string?> EnsureSingleHtmlAsync(long testQuestionId, string root, CancellationToken ct)
    {
        var htmlPath = Path.Combine(root, "HTML", "Question", $"{testQuestionId}题目.html");
        // An existing HTML file is returned as is, without comparing it against the source
        // document's timestamps.
        if (File.Exists(htmlPath))
        {
            return htmlPath;
        }

        var docxPath = Path.Combine(root, "ExerciseBank", $"{testQuestionId}题目.docx");

        // .docx 直接预览；缺失则尝试按需把 .doc 兼容转为 .docx 再走原链路（失败仍走降级）
        // doc→docx 转换完成后该方法内部已创建并写入 .docx，下面 File.Exists(docxPath) 会成立
        // 并继续后续转 HTML 流程；预览完成后这些中间 docx 不会被清理。
        if (!File.Exists(docxPath))
        {
            var docPath = Path.Combine(root, "ExerciseBank", $"{testQuestionId}题目.doc");
            if (!File.Exists(docPath))
            {
                _logger.LogWarning("题目 {TestQuestionId} 的题目 HTML、docx 与 doc 均不存在，无法预览", testQuestionId);
                return null;
            }

            try
            {
                // GetDirectoryName cannot be null here because docxPath is always a file under the
                // ExerciseBank folder.
                Directory.CreateDirectory(Path.GetDirectoryName(docxPath)!);
                await _docToDocxConverter.ConvertAsync(docPath, docxPath, ct).ConfigureAwait(false);
                // Finishing the conversion without an exception is not treated as success; only
                // the file existing afterwards counts.
                if (!File.Exists(docxPath))
                {
                    _logger.LogWarning("题目 {TestQuestionId} 的题目 doc 转 docx 后文件仍不存在", testQuestionId);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // This catch also takes OperationCanceledException, so a cancelled doc conversion
                // returns null instead of propagating.
                _logger.LogWarning(ex, "题目 {TestQuestionId} 的题目 doc 转 docx 失败，预览降级", testQuestionId);
                return null;
            }
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
            // EQ 域等先在临时副本上预处理，转换完成后 using 清理副本（原 docx 不动）
            using var prepared = _preprocessingPipeline.Prepare(docxPath);
            // prepared.Path is passed rather than docxPath, so the converter sees the preprocessed
            // content.
            await _converter.ConvertAsync(prepared.Path, htmlPath, ct).ConfigureAwait(false);
            // As with the .doc step, success is judged by the HTML file existing after the
            // conversion.
            if (File.Exists(htmlPath))
            {
                return htmlPath;
            }

            _logger.LogWarning("题目 {TestQuestionId} 的题目 docx 转 HTML 后文件仍不存在", testQuestionId);
            return null;
        }
        catch (Exception ex)
        {
            // Cancellation also ends up here, so a cancelled request looks the same to callers as
            // a failed conversion.
            _logger.LogWarning(ex, "题目 {TestQuestionId} 的题目按需 docx 转 HTML 失败，预览降级", testQuestionId);
            return null;
        }
    }

    /// <summary>解析应用根目录：显式传入优先，否则退回程序集所在目录。</summary>
    private static string ResolveBaseDirectory(string? baseDirectory)
    {
        if (!string.IsNullOrWhiteSpace(baseDirectory))
        {
            return baseDirectory;
        }
        return AppContext.BaseDirectory;
    }
}
