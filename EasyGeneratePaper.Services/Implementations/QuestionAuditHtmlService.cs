/*
 * Produces HTML preview files on demand for a question's question document and answer document.
 * Each public method resolves a root directory, falling back to AppContext.BaseDirectory.
 * EnsureHtmlsAsync and RefreshHtmlAsync then delegate to EnsureSingleHtmlAsync. That method
 * returns an existing HTML file unless forced to convert. Otherwise it locates the source under
 * ExerciseBank, turning a .doc into a .docx first when needed, and runs the docx-to-HTML
 * converter. Missing sources and errors thrown during conversion are logged and returned as null.
 * GetSourceFilePath only reports which source file exists and converts nothing.
 */
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题目 / 答案 HTML 按需转换服务实现。
///
/// 行为契约（按需 HTML）：
/// 1. 默认只返回本地已生成的 HTML（零转换）。HTML 缺失时，若对应 docx 存在则按需
///    调用 IDocxToHtmlConverter.ConvertAsync 生成 HTML 供预览；若 docx 也缺失则降级返回 null。
/// 2. 转换失败或文件缺失时降级为 null，由前端跳过内容区渲染、保留详情面板，绝不抛出。
/// 3. baseDirectory 为 null 时回落到应用程序生成目录（AppContext.BaseDirectory）。
/// 4. 目录与文件命名约定统一走 Common/HtmlFilePaths。
/// </summary>
public sealed class QuestionAuditHtmlService : IQuestionAuditHtmlService
{
    /// <summary>
    /// Converter from .docx to HTML, called with a source path and an output path.
    /// </summary>
    private readonly IDocxToHtmlConverter _converter;
    /// <summary>
    /// Converter used only when a question has a legacy .doc and no .docx.
    /// </summary>
    private readonly IDocToDocxConverter _docToDocxConverter;
    private readonly ILogger<QuestionAuditHtmlService> _logger;

    public QuestionAuditHtmlService(
        IDocxToHtmlConverter converter,
        IDocToDocxConverter docToDocxConverter,
        ILogger<QuestionAuditHtmlService> logger)
    {
        _converter = converter;
        _docToDocxConverter = docToDocxConverter;
        _logger = logger;
    }

    /// <summary>
    /// 确保题目和答案的 HTML 可用于预览。优先返回本地已生成的 HTML（零转换）；
    /// 若 HTML 缺失且对应 docx 存在，则按需调用 docx→HTML 转换生成 HTML 供预览。
    /// HTML 与 docx 均缺失、或转换失败时降级为 null，服务层绝不抛出异常中断预览。
    /// </summary>
    /// <param name="testQuestionId">题目 ID</param>
    /// <param name="baseDirectory">应用程序生成目录，为空时回落到进程基目录</param>
    /// <param name="ct">取消标记</param>
    /// <returns>包含题目与答案 HTML 路径的聚合结果</returns>
    public async Task<QuestionAuditHtmlResultDto> EnsureHtmlsAsync(
        long testQuestionId,
        string? baseDirectory = null,
        CancellationToken ct = default)
    {
        // Question and answer are handled one after the other, and each may independently come
        // back null. For example, a missing answer file still yields a question path.
        var root = ResolveBaseDirectory(baseDirectory);
        var questionHtml = await EnsureSingleHtmlAsync(
            testQuestionId, QuestionFileKind.Question, root, ct).ConfigureAwait(false);
        var answerHtml = await EnsureSingleHtmlAsync(
            testQuestionId, QuestionFileKind.Answer, root, ct).ConfigureAwait(false);

        return new QuestionAuditHtmlResultDto
        {
            QuestionHtmlPath = questionHtml,
            AnswerHtmlPath = answerHtml
        };
    }

    /// <summary>
    /// 按优先级返回原始文件路径：优先 .docx，退化 .doc，两者都不存在则 null
    /// </summary>
    /// <param name="testQuestionId">题目编号</param>
    /// <param name="kind">题目或答案</param>
    /// <param name="baseDirectory">应用程序生成目录，为空时回落到进程基目录</param>
    /// <returns>原始文件绝对路径；文件不存在时返回 null</returns>
    public string? GetSourceFilePath(
        long testQuestionId,
        QuestionFileKind kind,
        string? baseDirectory = null)
    {
        // Builds the same ExerciseBank file names that EnsureSingleHtmlAsync reads. For ID 42 and
        // kind Question it checks 42题目.docx and then 42题目.doc.
        var root = ResolveBaseDirectory(baseDirectory);
        var kindName = ResolveKind(kind);

        // 优先 .docx
        var docxPath = System.IO.Path.Combine(root, "ExerciseBank", $"{testQuestionId}{kindName}.docx");
        // Only existence is checked here, and no conversion is triggered.
        if (System.IO.File.Exists(docxPath))
        {
            return docxPath;
        }

        // 退化 .doc
        var docPath = System.IO.Path.Combine(root, "ExerciseBank", $"{testQuestionId}{kindName}.doc");
        if (System.IO.File.Exists(docPath))
        {
            return docPath;
        }

        // Neither source exists, so the caller gets null.
        return null;
    }

    /// <summary>
    /// 强制刷新指定题目/答案的 HTML：无论 HTML 是否已存在，均从 docx 重新转换覆盖写入。
    /// 用于分拆保存 Word 内容后，应用源端优先的同步策略（删除旧 ExerciseBank HTML 再转换），
    /// 确保 HTML 与 docx 一致。docx 不存在时返回 null，服务层不抛出异常。
    /// </summary>
    /// <param name="testQuestionId">题目 ID</param>
    /// <param name="kind">题目或答案</param>
    /// <param name="baseDirectory">应用程序生成目录，为空时回落到进程基目录</param>
    /// <param name="ct">取消标记</param>
    /// <returns>刷新成功时返回 HTML 绝对路径，docx 缺失或转换失败时返回 null</returns>
    public Task<string?> RefreshHtmlAsync(
        long testQuestionId,
        QuestionFileKind kind,
        string? baseDirectory = null,
        CancellationToken ct = default)
    {
        // Unlike EnsureHtmlsAsync, this handles one kind only.
        var root = ResolveBaseDirectory(baseDirectory);
        // force: true skips the cached-HTML check, so conversion runs even when an HTML file
        // already exists at the target path.
        return EnsureSingleHtmlAsync(testQuestionId, kind, root, ct, force: true);
    }

    /// <summary>
    /// 将 QuestionFileKind 映射为文件名中使用的中文后缀
    /// </summary>
    private static string ResolveKind(QuestionFileKind kind) => kind switch
    {
        QuestionFileKind.Question => "题目",
        QuestionFileKind.Answer => "答案",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "未知的题目/答案文件种类")
    };

    /// <summary>
    /// 计算单题的 HTML 输出路径
    /// </summary>
    private static string ResolveHtmlPath(string root, long testQuestionId, QuestionFileKind kind) =>
        kind == QuestionFileKind.Question
            ? HtmlFilePaths.QuestionHtmlPath(root, testQuestionId)
            : HtmlFilePaths.AnswerHtmlPath(root, testQuestionId);

    /// <summary>
    /// 确保单份 HTML 可用：优先返回已存在的（零转换），HTML 缺失且对应 docx 存在时按需转换生成 HTML。
    /// HTML 与 docx 均缺失，或转换失败时降级返回 null。
    ///
    /// 强制刷新模式（force=true）：无视 HTML 是否已存在，始终从 docx 重新转换并覆盖输出，
    /// 用于源端优先的热同步——分拆保存后调用方先删除旧 HTML，再强制刷新，确保 HTML 与 docx 一致。
    /// </summary>
    private async Task<string?> EnsureSingleHtmlAsync(
        long testQuestionId,
        QuestionFileKind kind,
        string root,
        CancellationToken ct,
        bool force = false)
    {
        // An undefined enum value makes ResolveKind throw ArgumentOutOfRangeException here,
        // outside any try block. This is the one error that escapes this method instead of
        // becoming null.
        var kindName = ResolveKind(kind);
        // The HTML location comes from HtmlFilePaths, while the source files are looked up under a
        // fixed ExerciseBank folder below the same root.
        var htmlPath = ResolveHtmlPath(root, testQuestionId, kind);

        // Outside force mode, any existing file at the path is returned as is. Its content or
        // freshness is not compared with the source.
        if (!force && System.IO.File.Exists(htmlPath))
        {
            _logger.LogInformation(
                "题目 {TestQuestionId} 的{Kind} HTML 缓存命中，直接返回：{HtmlPath}",
                testQuestionId, kindName, htmlPath);
            return htmlPath;
        }

        _logger.LogInformation(
            "题目 {TestQuestionId} 的{Kind} HTML 不存在，触发转换：{HtmlPath}",
            testQuestionId, kindName, htmlPath);

        // The source name is the ID followed by the kind's file-name suffix. For example, 42 and
        // Answer give ExerciseBank/42答案.docx.
        var docxPath = System.IO.Path.Combine(root, "ExerciseBank", $"{testQuestionId}{kindName}.docx");

        // When a .docx exists, the legacy branch is skipped entirely and conversion goes straight
        // to HTML.
        if (!System.IO.File.Exists(docxPath))
        {
            // 退化支持旧版 .doc：先转 docx 再走现有转换链路
            var docPath = System.IO.Path.Combine(root, "ExerciseBank", $"{testQuestionId}{kindName}.doc");
            // With no .docx and no .doc there is nothing to convert, and the preview degrades to
            // null.
            if (!System.IO.File.Exists(docPath))
            {
                _logger.LogWarning(
                    "题目 {TestQuestionId} 的{Kind} HTML、docx 与 doc 均不存在，无法预览",
                    testQuestionId, kindName);
                return null;
            }

            _logger.LogInformation(
                "题目 {TestQuestionId} 的{Kind} docx 不存在，触发 doc→docx 转换：{DocPath}",
                testQuestionId, kindName, docPath);

            try
            {
                // Creates the target folder so the converter can write the .docx. The generated
                // .docx then remains in place, and later calls find it directly.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(docxPath)!);
                await _docToDocxConverter.ConvertAsync(docPath, docxPath, ct).ConfigureAwait(false);

                // The converter completing without error does not by itself prove that a file was
                // written, so existence is checked again before continuing.
                if (!System.IO.File.Exists(docxPath))
                {
                    _logger.LogWarning(
                        "题目 {TestQuestionId} 的{Kind} doc 转 docx 后文件仍不存在",
                        testQuestionId, kindName);
                    return null;
                }
            }
            catch (Exception docEx)
            {
                // Any failure during doc-to-docx conversion, including cancellation, is logged as
                // a warning and turned into null.
                _logger.LogWarning(docEx,
                    "题目 {TestQuestionId} 的{Kind} doc 转 docx 失败，预览降级",
                    testQuestionId, kindName);
                return null;
            }
        }

        try
        {
            // UTC start time, used only to log the elapsed conversion time.
            var start = DateTime.UtcNow;
            // The HTML output folder may differ from ExerciseBank, so it is created separately
            // before conversion.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(htmlPath)!);
            await _converter.ConvertAsync(docxPath, htmlPath, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "题目 {TestQuestionId} 的{Kind} docx→HTML 转换完成，耗时 {ElapsedMs}ms：{HtmlPath}",
                testQuestionId, kindName, (DateTime.UtcNow - start).TotalMilliseconds, htmlPath);

            // As with the .doc step, the output file must exist before its path is returned.
            if (!System.IO.File.Exists(htmlPath))
            {
                _logger.LogWarning(
                    "题目 {TestQuestionId} 的{Kind} docx 转 HTML 后文件仍不存在",
                    testQuestionId, kindName);
                return null;
            }

            return htmlPath;
        }
        catch (Exception ex)
        {
            // 不 rethrow：按需转换失败时降级预览，保证详情预览窗口仍然弹出
            _logger.LogWarning(ex,
                "题目 {TestQuestionId} 的{Kind} 按需 docx 转 HTML 失败，预览降级",
                testQuestionId, kindName);
            // The catch is not filtered, so an OperationCanceledException also ends as null rather
            // than propagating.
            return null;
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values all fall back to the process base directory.
    /// </summary>
    private static string ResolveBaseDirectory(string? baseDirectory)
    {
        if (!string.IsNullOrWhiteSpace(baseDirectory))
        {
            return baseDirectory;
        }

        return AppContext.BaseDirectory;
    }
}
