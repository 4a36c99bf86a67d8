namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 文档格式转换 - 单文件源/目标映射
/// </summary>
    /// <param name="SourcePath">源文件绝对路径（Word 97-2003 .doc）</param>
    /// <param name="TargetPath">目标文件绝对路径（OOXML .docx）</param>
    public sealed record DocToDocxFile(string SourcePath, string TargetPath);
