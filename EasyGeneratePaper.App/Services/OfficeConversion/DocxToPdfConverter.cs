/*
 * Converts .docx to PDF. A single file throws on failure, while a batch returns the failed source
 * paths and can report progress.
 */
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>.docx→.pdf，经 Word/WPS 转换。</summary>
internal sealed class DocxToPdfConverter(OfficeEngineFactory factory, ILogger<DocxToPdfConverter> logger)
    : OfficeConverterBase(factory, logger), IDocxToPdfConverter
{
    /// <summary>
    /// Uses a temporary engine that is disposed before this task completes.
    /// </summary>
    public Task ConvertAsync(string sourceDocxPath, string targetPdfPath, CancellationToken ct = default)
        => ConvertOneAsync(sourceDocxPath, targetPdfPath, WdFormatPdf, ct);

    /// <summary>
    /// The batch runs in its own session, so the engine is released when the batch ends.
    /// </summary>
    public Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocxToPdfFile> files, CancellationToken ct = default, IProgress<int>? progress = null)
        => ConvertFilesAsync([.. files.Select(f => new OfficeFileItem(f.SourcePath, f.TargetPath))], WdFormatPdf, ct, progress);
}
