using EasyGeneratePaper.Common;
using EasyGeneratePaper.Services.Common;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>.doc 转 .docx 迁移的进度信息。</summary>
public sealed record DocMigrationProgress(
    int Total,
    int Processed,
    int Converted,
    int BackedUp,
    int Failed,
    int HtmlGenerated);

/// <summary>
/// 迁移时的单文件描述：源文件路径与实际转换所用的 docx 路径。
/// </summary>
public sealed record DocMigrationFile(string SourcePath, string DocxPath);
