namespace EasyGeneratePaper.Services.Abstractions
{
    /// <summary>
    /// 文档格式转换 - DOCX 转 PDF 单文件源/目标映射
    /// </summary>
    /// <param name="SourcePath">源文件绝对路径</param>
    /// <param name="TargetPath">目标文件绝对路径（PDF）</param>
    public sealed record DocxToPdfFile(string SourcePath, string TargetPath);
}
