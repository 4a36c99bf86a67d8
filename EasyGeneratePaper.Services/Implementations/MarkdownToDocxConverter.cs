/*
 * Checks both paths and that the Markdown file exists, makes sure the docx output folder exists,
 * then awaits the static MarkdownDocxConverter and logs its report. A summary line is always
 * logged. Warnings are added only when the report lists unknown LaTeX commands or image errors.
 * The report goes back to the caller unchanged.
 */
using EasyGeneratePaper.Common.Markdown;
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// Markdown 转 docx 服务实现（内核见<see cref="MarkdownDocxConverter"/>）。
/// 等待转换内核完成后记录摘要与告警日志。
/// </summary>
public sealed class MarkdownToDocxConverter : IMarkdownToDocxConverter
{
    private readonly ILogger<MarkdownToDocxConverter> _logger;

    public MarkdownToDocxConverter(ILogger<MarkdownToDocxConverter> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<MarkdownToDocxReport> ConvertAsync(
        string markdownPath,
        string docxPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(markdownPath))
        {
            throw new ArgumentException("Markdown 文件路径不能为空。", nameof(markdownPath));
        }
        if (string.IsNullOrWhiteSpace(docxPath))
        {
            throw new ArgumentException("docx 文件路径不能为空。", nameof(docxPath));
        }
        if (!File.Exists(markdownPath))
        {
            throw new FileNotFoundException("待转换的 Markdown 文件不存在。", markdownPath);
        }

        // GetDirectoryName gives an empty string for a bare name such as "out.docx", so
        // CreateDirectory is skipped and the file is written relative to the current directory.
        var outDir = Path.GetDirectoryName(docxPath);
        if (!string.IsNullOrEmpty(outDir))
        {
            Directory.CreateDirectory(outDir);
        }

        var report = await MarkdownDocxConverter.ConvertAsync(markdownPath, docxPath, ct)
            .ConfigureAwait(false);

        _logger.LogInformation("Markdown 转 docx 完成：{Summary} 输出：{DocxPath}",
            report.ToSummary(), docxPath);
        // Both warnings come on top of the summary line; a report with zero unknown commands and
        // zero image errors logs only the summary.
        if (report.UnknownCommands.Count > 0)
        {
            _logger.LogWarning("存在 {Count} 个未识别的 LaTeX 命令：{Commands}",
                report.UnknownCommands.Count, string.Join(", ", report.UnknownCommands));
        }
        if (report.ImageErrors.Count > 0)
        {
            _logger.LogWarning("存在 {Count} 张图片处理失败，首个原因：{Reason}",
                report.ImageErrors.Count, report.FirstImageError);
        }
        return report;
    }
}
