namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// .docx→.pdf 转换器接口
/// </summary>
public interface IDocxToPdfConverter
{
    /// <summary>
    /// 检测 Word 是否可用。未安装或无法启动时返回 false。
    /// </summary>
    Task<bool> CheckAvailabilityAsync(CancellationToken ct = default);

    /// <summary>
    /// 将单个 .docx 文件转换为 .pdf 并保存到目标路径。
    /// </summary>
    Task ConvertAsync(string sourceDocxPath, string targetPdfPath, CancellationToken ct = default);

    /// <summary>
    /// 批量将 .docx 文件转换为 .pdf。
    /// 返回转换失败的源文件路径（全部成功时为空列表）。
    /// </summary>
    /// <param name="files">源目标映射列表。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度回调（可选）。</param>
    Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocxToPdfFile> files, CancellationToken ct = default, IProgress<int>? progress = null);
}
