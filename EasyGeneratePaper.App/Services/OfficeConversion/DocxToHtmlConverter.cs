/*
 * Converts .docx to filtered HTML in three ways: one file at a time, as a single batch, or as a
 * reusable session. Only the single-file path accepts per-file options.
 */
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>.docx→html（筛选过的 HTML），经 Word/WPS 转换。</summary>
internal sealed class DocxToHtmlConverter(OfficeEngineFactory factory, ILogger<DocxToHtmlConverter> logger)
    : OfficeConverterBase(factory, logger), IDocxToHtmlConverter
{
    /// <summary>
    /// With null options no OfficeConvertOptions is built; otherwise only the timeout in seconds
    /// and the pixels-per-inch value are copied onto the file item.
    /// </summary>
    public Task ConvertAsync(string sourceDocxPath, string targetHtmlPath, CancellationToken ct = default, DocxToHtmlOptions? options = null)
        => ConvertOneAsync(sourceDocxPath, targetHtmlPath, WdFormatFilteredHtml, ct, options is null ? null : new OfficeConvertOptions
        {
            SingleFileTimeoutSeconds = options.SingleFileTimeoutSeconds,
            HtmlPixelsPerInch = options.HtmlPixelsPerInch
        });

    /// <summary>
    /// Progress is passed through to the engine; failures come back as source paths, not
    /// exceptions.
    /// </summary>
    public Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocxToHtmlFile> files, CancellationToken ct = default, IProgress<int>? progress = null)
        => ConvertFilesAsync([.. files.Select(f => new OfficeFileItem(f.SourcePath, f.TargetPath))], WdFormatFilteredHtml, ct, progress);

    /// <summary>
    /// Returns at once without starting Word/WPS; the engine is created on the first batch.
    /// </summary>
    public Task<IDocxToHtmlConversionSession> BeginSessionAsync(CancellationToken ct = default)
        => Task.FromResult<IDocxToHtmlConversionSession>(NewSession(WdFormatFilteredHtml));
}
