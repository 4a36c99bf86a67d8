/*
 * Converts .doc files to .docx. A single file throws on failure, while a batch reports the sources
 * that failed.
 */
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>.doc→.docx，经 Word/WPS 转换。</summary>
internal sealed class DocToDocxConverter(OfficeEngineFactory factory, ILogger<DocToDocxConverter> logger)
    : OfficeConverterBase(factory, logger), IDocToDocxConverter
{
    /// <summary>
    /// Throws InvalidOperationException when the file fails or no Word/WPS engine can be created.
    /// </summary>
    public Task ConvertAsync(string sourceDocPath, string targetDocxPath, CancellationToken ct = default)
        => ConvertOneAsync(sourceDocPath, targetDocxPath, WdFormatDocx, ct);

    /// <summary>
    /// Batch items carry no per-file options; the returned list holds the source paths that failed.
    /// </summary>
    public Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocToDocxFile> files, CancellationToken ct = default)
        => ConvertFilesAsync([.. files.Select(f => new OfficeFileItem(f.SourcePath, f.TargetPath))], WdFormatDocx, ct);
}
