namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// .docx→html 转换器接口
/// </summary>
public interface IDocxToHtmlConverter
{
    /// <summary>
    /// 检测 Word 是否可用。未安装或无法启动时返回 false。
    /// </summary>
    Task<bool> CheckAvailabilityAsync(CancellationToken ct = default);

    /// <summary>
    /// 将单个 .docx 文件转换为 html 并保存到目标路径。
    /// </summary>
    /// <param name="sourceDocxPath">源 .docx 文件路径。</param>
    /// <param name="targetHtmlPath">目标 html 文件路径。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="options">转换选项（可选）。</param>
    Task ConvertAsync(string sourceDocxPath, string targetHtmlPath, CancellationToken ct = default, DocxToHtmlOptions? options = null);

    /// <summary>
    /// 批量将 .docx 文件转换为 html。
    /// 返回转换失败的源文件路径（全部成功时为空列表）。
    /// </summary>
    /// <param name="files">源目标映射列表。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度回调（可选）。</param>
    Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocxToHtmlFile> files, CancellationToken ct = default, IProgress<int>? progress = null);

    /// <summary>
    /// 启动一个转换会话。
    /// 调用方通过 <see cref="IDocxToHtmlConversionSession.ConvertBatchAsync"/> 多次转换，
    /// 转换完成后 dispose 会话。
    /// </summary>
    Task<IDocxToHtmlConversionSession> BeginSessionAsync(CancellationToken ct = default);
}
