namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 文档格式转换 - DOCX 转 HTML 单文件源/目标映射
/// </summary>
    /// <param name="SourcePath">源文件绝对路径（Word .docx / .doc）</param>
    /// <param name="TargetPath">目标文件绝对路径（HTML）</param>
    public sealed record DocxToHtmlFile(string SourcePath, string TargetPath);
