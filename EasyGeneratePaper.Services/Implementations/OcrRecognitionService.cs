/*
 * Turns one input file into Word output in a fixed order: validate, precheck the quota, run the
 * engine, count one use, then either copy an engine-made docx or write Markdown and convert it. A
 * failure in validation, the quota check or the engine throws InvalidOperationException before
 * ConsumeAsync runs, so no use is counted. A failure while copying, writing or converting happens
 * after the use is counted. Output names come from the sanitized input name inside
 * outputDirectory, so repeated runs on the same file reuse the same .md and .docx paths.
 */
using EasyGeneratePaper.Common.Markdown;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Implementations.Ocr;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// OCR 识别编排服务实现。
/// 编排流程：校验 → 检查额度 → 调引擎 → 产出 md → 转 docx → 刷新额度 → 返回产物。
/// 引擎走适配器（IOcrEngine）；额度走本地滚动 24h（IOcrQuotaService）。
/// </summary>
public sealed class OcrRecognitionService : IOcrRecognitionService
{
    private readonly IOcrEngine _engine;
    private readonly OcrFileValidator _validator;
    private readonly IOcrQuotaService _quotaService;
    private readonly IMarkdownToDocxConverter _markdownToDocxConverter;
    private readonly OcrEngineOptions _engineOptions;
    private readonly ILogger<OcrRecognitionService> _logger;

    public OcrRecognitionService(
        IOcrEngine engine,
        OcrFileValidator validator,
        IOcrQuotaService quotaService,
        IMarkdownToDocxConverter markdownToDocxConverter,
        OcrEngineOptions engineOptions,
        ILogger<OcrRecognitionService> logger)
    {
        _engine = engine;
        _validator = validator;
        _quotaService = quotaService;
        _markdownToDocxConverter = markdownToDocxConverter;
        _engineOptions = engineOptions;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<OcrFileValidationResult> ValidateAsync(string filePath, CancellationToken ct = default)
        => _validator.ValidateAsync(filePath, ct);

    /// <inheritdoc />
    public async Task<OcrArtifacts> RecognizeAsync(
        string filePath,
        string outputDirectory,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default)
    {
        // 1. 校验文件（格式 / 大小 / 页数）。
        var validation = await _validator.ValidateAsync(filePath, ct).ConfigureAwait(false);
        // ErrorMessage may be null, so a generic message is used in its place.
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(validation.ErrorMessage ?? "文件校验未通过。");
        }

        // 2. 检查额度（客户端侧的预检）。
        if (!await _quotaService.CanUseAsync(ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("今日识别次数已用完，请明天再试。");
        }

        // 3. 准备输出目录。
        if (!Directory.Exists(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // Only the extension is dropped; for "D:\scans\quiz.pdf" the outputs are quiz.md and
        // quiz.docx in outputDirectory.
        var baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(filePath));
        var markdownPath = Path.Combine(outputDirectory, baseName + ".md");
        var docxPath = Path.Combine(outputDirectory, baseName + ".docx");

        _logger.LogInformation("开始 OCR 识别，引擎：{Engine}，文件：{FilePath}", _engine.Name, filePath);

        // 4. 调引擎识别。
        var result = await _engine.RecognizeAsync(filePath, _engineOptions, progress, ct)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? "识别失败，请稍后重试。");
        }

        // 5. 本次识别算一次额度（客户端侧的计数）。
        await _quotaService.ConsumeAsync(ct).ConfigureAwait(false);

        // 6. 引擎直出 docx（DeepSeek 路径：OcrDocxExporter 已生成高保真 docx）→ 直接拷贝到用户文件；无 md 。
        if (result.DocxPath is not null)
        {
            progress?.Report(new OcrProgress(OcrStage.Parsing, "正在整理识别结果…"));
            File.Copy(result.DocxPath, docxPath, overwrite: true);
            CleanupEngineTempFile(result.DocxPath);

            _logger.LogInformation("OCR 识别完成（引擎直出 docx），页数：{PageCount}，docx：{DocxPath}",
                result.PageCount, docxPath);

            // MarkdownPath and FormulaCount are null here, and callers must handle both nulls.
            return new OcrArtifacts(MarkdownPath: null, DocxPath: docxPath, result.PageCount, FormulaCount: null);
        }

        // 7. 通用路径：写 md → MarkdownToDocxConverter → docx。
        await File.WriteAllTextAsync(markdownPath, result.Markdown, new System.Text.UTF8Encoding(false), ct)
            .ConfigureAwait(false);
        progress?.Report(new OcrProgress(OcrStage.Parsing, "正在生成 Word 文档…"));
        var report = await _markdownToDocxConverter.ConvertAsync(markdownPath, docxPath, ct)
            .ConfigureAwait(false);

        _logger.LogInformation("OCR 识别完成，页数：{PageCount}，docx：{DocxPath}，{Summary}",
            result.PageCount, docxPath, report.ToSummary());

        // The fourth value comes from report.MathOk on this path, while the direct-docx path
        // passes null.
        return new OcrArtifacts(markdownPath, docxPath, result.PageCount, report.MathOk);
    }

    /// <summary>
    /// 引擎在自己的临时目录生成 docx，现在已拷贝到用户输出目录，删掉引擎临时文件（清理不影响结果，失败仅记日志）。
    /// </summary>
    private void CleanupEngineTempFile(string tempDocxPath)
    {
        // Only IO and access errors are swallowed. Any other exception escapes RecognizeAsync,
        // even though the user's docx was already copied.
        try
        {
            if (File.Exists(tempDocxPath))
            {
                File.Delete(tempDocxPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "清理引擎临时 docx 失败（不影响识别结果）：{Path}", tempDocxPath);
        }
    }

    /// <summary>
    /// 清理文件名里不能用的字符（如 Windows 非法字符），避免写文件失败。
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        // Null, empty or whitespace-only names, for example a file named ".pdf" whose name part is
        // empty, fall back to "OcrResult".
        if (string.IsNullOrWhiteSpace(name))
        {
            return "OcrResult";
        }

        // The set of invalid characters depends on the platform, so the same name can sanitize
        // differently on Windows and Linux.
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Each invalid character is replaced one-for-one, keeping the length. Where '?' is
            // invalid, as on Windows, "quiz?1" becomes "quiz_1".
            builder.Append(invalid.Contains(ch) ? '_' : ch);
        }

        var result = builder.ToString().Trim();
        return result.Length == 0 ? "OcrResult" : result;
    }
}
