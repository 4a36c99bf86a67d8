using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// OCR 文件校验配置。
/// <para>
/// 限制：单文件 ≤ 50MB，PDF 建议 ≤ 5MB 且 ≤ 10 页。
/// 超过页数阈值的长推卷请先拆分后再识别（推卷典型尺寸 10–30 页，建议拆成 5–10 页一份）。
/// </para>
/// </summary>
/// <param name="MaxPdfPages">PDF 页数上限；≤ 0 表示不限制（服务端仍会拒绝超过 50MB 的文件）。</param>
/// <param name="MaxFileSizeBytes">单文件大小上限（字节），默认 50MB。</param>
/// <param name="MaxPdfSizeBytes">PDF 专属大小上限（字节），默认 5MB，超过则提示拆分，防止超大 PDF。</param>
public sealed record OcrFileValidationOptions(
    int MaxPdfPages = 10,
    long MaxFileSizeBytes = OcrFileValidationOptions.DefaultMaxFileSizeBytes,
    long MaxPdfSizeBytes = OcrFileValidationOptions.DefaultMaxPdfSizeBytes)
{
    /// <summary>默认单文件大小上限：50 MB。</summary>
    public const long DefaultMaxFileSizeBytes = 50L * 1024 * 1024;

    /// <summary>默认 PDF 专属大小上限（超过则提示拆分）：5 MB。</summary>
    public const long DefaultMaxPdfSizeBytes = 5L * 1024 * 1024;
}

/// <summary>
/// 识别前文件校验。
/// <para>
/// 职责：在发起 OCR 请求前对本地文件做格式、大小、页数校验，尽早给出明确提示；
/// 同时在校验通过后返回文档形态（Pdf / Image）与页数，供识别流程与配额估算直接使用。
/// </para>
/// <para>
/// 页数统计：
/// <list type="bullet">
///   <item><description>PDF：使用 PdfPig 直接读取页数（轻量、只读头部与页树，不渲染页面），准确且快；</description></item>
///   <item><description>图片：恒为 1 页（单张图片识别）；</description></item>
/// </list>
/// 当 <see cref="OcrFileValidationOptions.MaxPdfPages"/> &gt; 0 且 PDF 页数超过阈值时，明确提示拆分后再识别；
/// 建议推卷单份控制在 5–10 页（典型 20–30 页的文件建议拆为 3–5 份分别识别）。
/// </para>
/// </summary>
public sealed class OcrFileValidator
{
    private readonly OcrFileValidationOptions _options;
    private readonly ILogger<OcrFileValidator> _logger;

    /// <summary>
    /// 支持的文件扩展名（小写）。
    /// </summary>
    private static readonly string[] AllowedExtensions = [".pdf", ".jpg", ".jpeg", ".png"];

    /// <summary>
    /// 对外可见的支持扩展名列表，便于 UI 在打开文件对话框时展示。
    /// </summary>
    public static IReadOnlyList<string> AllowedExtensionList => AllowedExtensions;

    /// <summary>
    /// 构造文件校验器。
    /// </summary>
    /// <param name="options">校验配置（页数上限 / 文件大小上限 / PDF 专属大小上限）。</param>
    public OcrFileValidator(OcrFileValidationOptions options, ILogger<OcrFileValidator> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// 对文件执行格式 / 大小 / PDF 页数校验。
    /// </summary>
    /// <param name="filePath">本地文件路径（绝对路径）。</param>
    /// <param name="ct">取消标记。</param>
    /// <returns>校验结果；校验失败 <c>Success = false</c> 且 <c>ErrorMessage</c> 为可直接展示在 UI 的提示。</returns>
    public async Task<OcrFileValidationResult> ValidateAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return OcrFileValidationResult.Fail("请先选择要识别的文件。");
        }

        var ext = Path.GetExtension(filePath);
        if (!AllowedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
        {
            return OcrFileValidationResult.Fail("仅支持 PDF、JPG、PNG 格式的文件。");
        }

        if (!File.Exists(filePath))
        {
            return OcrFileValidationResult.Fail("文件不存在，可能已被移动或删除。");
        }

        long size;
        try
        {
            size = new FileInfo(filePath).Length;
        }
        catch (Exception ex)
        {
            // 记录文件大小读取失败（权限 / 被占用 / IO 异常），避免静默吞掉；
            // UI 仍展示通用「无法读取文件信息」提示供用户重试，保证前端体验不变。
            _logger.LogWarning(ex, "读取文件大小失败：{FilePath}", filePath);
            return OcrFileValidationResult.Fail("无法读取文件信息，请确认文件可正常访问。");
        }

        var isPdf = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        var maxByType = isPdf ? _options.MaxPdfSizeBytes : _options.MaxFileSizeBytes;
        if (maxByType > 0 && size > maxByType)
        {
            return OcrFileValidationResult.Fail(
                $"文件大小 {FormatFileSize(size)}，超过上限 {FormatFileSize(maxByType)}，请压缩或拆分后重试。");
        }

        if (size == 0)
        {
            return OcrFileValidationResult.Fail("文件为空，请更换文件后重试。");
        }

        if (!isPdf)
        {
            return OcrFileValidationResult.Pass(OcrSourceKind.Image, pageCount: 1);
        }

        // PDF 页数统计：使用 PdfPig 直接读取页数（轻量 / 快 / 准确）。
        // PdfPig 会打开并解析 PDF 目录结构，放到线程池中执行以免阻塞调用线程。
        int pageCount;
        try
        {
            pageCount = await Task.Run(() => GetPdfPageCount(filePath), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or PdfDocumentFormatException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "读取 PDF 页数失败，拒绝识别。文件：{FilePath}", filePath);
            return OcrFileValidationResult.Fail("无法读取该 PDF 文件，文件可能已损坏或受密码保护。");
        }

        if (pageCount <= 0)
        {
            return OcrFileValidationResult.Fail("无法读取该 PDF 文件的页数。");
        }

        if (_options.MaxPdfPages > 0 && pageCount > _options.MaxPdfPages)
        {
            return OcrFileValidationResult.Fail(
                $"PDF 文件共 {pageCount} 页，超过单次识别上限 {_options.MaxPdfPages} 页，请拆分后再试。");
        }

        return OcrFileValidationResult.Pass(OcrSourceKind.Pdf, pageCount: pageCount);
    }

    /// <summary>
    /// 通过 PdfPig 读取 PDF 总页数（只解析头部与页树，轻量且快）。
    /// </summary>
    private static int GetPdfPageCount(string filePath)
    {
        using var document = PdfDocument.Open(filePath);
        return document.NumberOfPages;
    }

    /// <summary>将字节数格式化为人类可读（B / KB / MB）。</summary>
    private static string FormatFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var i = 0;
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return i == 0 ? $"{value:0} {units[i]}" : $"{value:0.##} {units[i]}";
    }
}
