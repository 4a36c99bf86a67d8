namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// .docx→html 转换会话。
/// 通过 <see cref="IDocxToHtmlConversionSession.ConvertBatchAsync"/> 多次转换，
/// 转换完成后 dispose 会话。
/// </summary>
public interface IDocxToHtmlConversionSession : IAsyncDisposable
{
    /// <summary>
    /// 将单批 .docx 文件转换为 html。
    /// 返回转换失败的源文件路径（全部成功时为空列表）。
    /// </summary>
    /// <param name="files">源目标映射列表。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度回调（可选）。</param>
    Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocxToHtmlFile> files, CancellationToken ct = default, IProgress<int>? progress = null);
}
