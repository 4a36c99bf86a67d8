/*
 * Holds at most one Office engine for as long as the session lives. Both batch interfaces map
 * their files to OfficeFileItem and share ConvertAsync. The engine is created lazily, reused by
 * later batches, and released only by DisposeAsync.
 */
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 一次转换会话：第一批转换时由工厂创建引擎，之后各批复用同一引擎，dispose 时释放。
/// 没有可用的 Word/WPS 时记录错误，该批文件全部按失败返回。
/// </summary>
internal sealed class OfficeConversionSession(OfficeEngineFactory factory, int fileFormat, ILogger logger)
    : IDocxToHtmlConversionSession, IDocMigrationConversionSession
{
    /// <summary>
    /// Null until the first batch succeeds in creating an engine.
    /// </summary>
    private IOfficeConversionEngine? _engine;

    public Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocxToHtmlFile> files, CancellationToken ct = default, IProgress<int>? progress = null)
        => ConvertAsync([.. files.Select(f => new OfficeFileItem(f.SourcePath, f.TargetPath))], ct, progress);

    /// <summary>
    /// For migration files the target is DocxPath.
    /// </summary>
    public Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocMigrationFile> files, CancellationToken ct = default)
        => ConvertAsync([.. files.Select(f => new OfficeFileItem(f.SourcePath, f.DocxPath))], ct);

    /// <summary>转换一批文件，返回失败的源文件路径。</summary>
    public async Task<IReadOnlyList<string>> ConvertAsync(IReadOnlyList<OfficeFileItem> files, CancellationToken ct, IProgress<int>? progress = null)
    {
        try
        {
            // A failed creation leaves the field null, so the next batch tries again.
            _engine ??= factory.Create();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is treated as "no engine"; other exceptions propagate
            // to the caller.
            logger.LogError(ex, "无法创建 Office 转换引擎，本批 {Count} 个文件按失败处理", files.Count);
            // Every source is reported as failed; for example, a batch of 3 files returns 3 paths.
            return [.. files.Select(f => f.SourcePath)];
        }
        return await _engine.ConvertFilesAsync(files, fileFormat, ct, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposing before any batch has run does nothing.
    /// </summary>
    public ValueTask DisposeAsync() => _engine?.DisposeAsync() ?? ValueTask.CompletedTask;
}
