/*
 * Returns the path of a docx on which every applicable preprocessor has run, or the original path
 * when none applies. Processors are sorted by Order once in the constructor. Prepare opens the
 * source read-only to ask each processor whether it has work, then copies the file to a uniquely
 * named temp file and runs only those processors on the writable copy before saving it. On failure
 * the copy is deleted and the exception is rethrown.
 */
using EasyGeneratePaper.Services.Abstractions;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// docx 预处理流水线实现。
///
/// <para>对一份已可 Open 的 docx 按 Order 依次执行需要处理的预处理器。若需要预处理，
/// 先把原文件复制为随机临时文件，在临时文件上处理并 Save()，避免覆盖任何原始文件；
/// 无需处理时直接返回原路径。</para>
/// </summary>
public sealed class DocxPreprocessingPipeline : IDocxPreprocessingPipeline
{
    private readonly IReadOnlyList<IDocxPreprocessor> _processors;
    private readonly ILogger<DocxPreprocessingPipeline> _logger;

    /// <summary>创建预处理流水线。</summary>
    public DocxPreprocessingPipeline(IEnumerable<IDocxPreprocessor> processors,
        ILogger<DocxPreprocessingPipeline> logger)
    {
        // OrderBy is stable, so processors with equal Order keep their registration order.
        _processors = processors.OrderBy(p => p.Order).ToArray();
        _logger = logger;
    }

    /// <inheritdoc />
    public DocxPreprocessResult Prepare(string sourceDocxPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDocxPath, nameof(sourceDocxPath));
        if (!File.Exists(sourceDocxPath))
            throw new FileNotFoundException("找不到待预处理的文档", sourceDocxPath);

        List<IDocxPreprocessor> needed;
        // The read-only handle is closed before the copy is taken, so the source is not held open
        // during File.Copy.
        using (var document = WordprocessingDocument.Open(sourceDocxPath, false))
        {
            needed = _processors
                .Where(p => p.NeedsProcessing(document))
                .ToList();
        }
        // With no copy made, the third argument is null because no temp file exists.
        if (needed.Count == 0)
            return new DocxPreprocessResult(sourceDocxPath, false, null, _logger);

        // The N format gives 32 hex digits with no dashes, so concurrent calls get distinct temp
        // files.
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"egp_preprocess_{Guid.NewGuid():N}.docx");
        File.Copy(sourceDocxPath, tempPath, overwrite: true);

        try
        {
            using (var document = WordprocessingDocument.Open(tempPath, isEditable: true))
            {
                // Processors run in order on the same document, so each sees the changes made by
                // earlier ones.
                foreach (var processor in needed)
                    processor.Process(document, _logger);

                document.Save();
            }
        }
        catch
        {
            // The caller never gets the copy's path on failure, so the copy is removed here.
            File.Delete(tempPath);
            throw;
        }

        // The temp path is passed both as the path to use and as the third argument, unlike the
        // no-copy result where the third argument is null.
        return new DocxPreprocessResult(tempPath, true, tempPath, _logger);
    }
}
