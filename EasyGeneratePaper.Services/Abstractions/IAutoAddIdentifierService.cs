using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 给 Word 填空题顺序添加「;&lt;#横线ID#&gt;」标识的服务接口
/// </summary>
public interface IAutoAddIdentifierService
{
    /// <summary>
    /// 根据源文件路径和输出目录，构造最终输出文件的绝对路径（不做任何磁盘操作）
    /// </summary>
    /// <param name="sourceFilePath">源 .docx 文件路径</param>
    /// <param name="outputFolderPath">输出目录</param>
    /// <returns>最终输出文件的绝对路径</returns>
    string BuildOutputPath(string sourceFilePath, string outputFolderPath);

    /// <summary>
    /// 处理指定 Word 文件；前置条件和覆盖确认由调用方在本方法之前完成。
    /// </summary>
    Task<AutoAddIdentifierResult> ProcessAsync(
        string sourceFilePath,
        string outputFolderPath,
        bool overwrite,
        CancellationToken cancellationToken = default);
}
