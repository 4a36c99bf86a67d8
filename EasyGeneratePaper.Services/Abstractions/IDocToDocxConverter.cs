namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// .doc→.docx 转换器接口
/// </summary>
public interface IDocToDocxConverter
{
    /// <summary>
    /// 检测 Word 是否可用。未安装或无法启动时返回 false。
    /// </summary>
    Task<bool> CheckAvailabilityAsync(CancellationToken ct = default);

    /// <summary>
    /// 将单个 .doc 文件转换为 .docx 并保存到目标路径。
    /// </summary>
    Task ConvertAsync(string sourceDocPath, string targetDocxPath, CancellationToken ct = default);

    /// <summary>
    /// 批量将 .doc 文件转换为 .docx。
    /// 返回转换失败的源文件路径（全部成功时为空列表）。
    /// </summary>
    Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocToDocxFile> files, CancellationToken ct = default);
}
