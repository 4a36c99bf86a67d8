/*
 * Shared base for the four converters. Each single-file call creates and disposes its own engine,
 * while each batch creates a short-lived OfficeConversionSession. Sessions that outlive one call
 * come from NewSession, and their owner must dispose them. The availability check only inspects
 * what the factory detects.
 */
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 四个 Office 转换器的公共部分：可用性只看 <see cref="OfficeEngineFactory"/> 能否检测到 Word/WPS；
/// 单文件转换用一个临时引擎，失败即抛出；批量转换在一个会话里进行，返回失败的源文件路径。
/// </summary>
internal abstract class OfficeConverterBase(OfficeEngineFactory factory, ILogger logger)
{
    /// <summary>Word SaveAs2 格式：17=wdFormatPDF。</summary>
    protected const int WdFormatPdf = 17;
    /// <summary>Word SaveAs2 格式：10=wdFormatFilteredHTML。</summary>
    protected const int WdFormatFilteredHtml = 10;
    /// <summary>Word SaveAs2 格式：16=wdFormatDocumentDefault（.docx）。</summary>
    protected const int WdFormatDocx = 16;

    /// <summary>在线程池上只读检测本机是否有 Word 或 WPS，不启动任何进程。</summary>
    public Task<bool> CheckAvailabilityAsync(CancellationToken ct = default)
        => Task.Run(() => factory.Detect() != OfficeEngineKind.None, ct);

    /// <summary>用一个临时引擎转换单个文件；没有可用引擎或转换失败时抛出。</summary>
    protected async Task ConvertOneAsync(string sourcePath, string targetPath, int fileFormat, CancellationToken ct, OfficeConvertOptions? options = null)
    {
        // await using disposes the engine even when the conversion throws.
        await using var engine = factory.Create();
        var failed = await engine.ConvertFilesAsync([new OfficeFileItem(sourcePath, targetPath, options)], fileFormat, ct).ConfigureAwait(false);
        // With a single item, failed holds 0 or 1 paths; 1 is turned into an exception naming the
        // source.
        if (failed.Count > 0)
            throw new InvalidOperationException($"文档转换失败：{sourcePath}");
    }

    /// <summary>在一次性会话里转换一批文件，返回失败的源文件路径。</summary>
    protected async Task<IReadOnlyList<string>> ConvertFilesAsync(IReadOnlyList<OfficeFileItem> files, int fileFormat, CancellationToken ct, IProgress<int>? progress = null)
    {
        // The session is disposed once the batch returns, which releases any engine it created.
        await using var session = NewSession(fileFormat);
        return await session.ConvertAsync(files, ct, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Each call returns a new session with no engine yet.
    /// </summary>
    protected OfficeConversionSession NewSession(int fileFormat) => new(factory, fileFormat, logger);
}
