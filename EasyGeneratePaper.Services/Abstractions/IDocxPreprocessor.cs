using DocumentFormat.OpenXml.Packaging;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 单个 DOCX 预处理步骤的契约
/// </summary>
public interface IDocxPreprocessor
{
    /// <summary>
    /// 步骤名称（用于日志与摘要）
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 执行顺序（数值越小越先执行）
    /// </summary>
    int Order { get; }

    /// <summary>
    /// 前置条件快速检测：为 true 才执行本步骤
    /// </summary>
    bool NeedsProcessing(WordprocessingDocument document);

    /// <summary>
    /// 执行改写
    /// </summary>
    void Process(WordprocessingDocument document, Microsoft.Extensions.Logging.ILogger logger);
}
