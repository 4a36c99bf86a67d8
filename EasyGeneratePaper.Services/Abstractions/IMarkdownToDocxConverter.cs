using EasyGeneratePaper.Common.Markdown;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// Markdown 转为 Word 文件的服务抽象。
/// </summary>
public interface IMarkdownToDocxConverter
{
    /// <summary>
    /// 读取 markdown 文件并写出 docx。
    /// </summary>
    /// <param name="markdownPath">输入 markdown 路径。</param>
    /// <param name="docxPath">输出 docx 路径。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>转换报告。</returns>
    Task<MarkdownToDocxReport> ConvertAsync(string markdownPath, string docxPath, CancellationToken ct = default);
}
