/*
 * Holds one paper-generation log entry: user, subject, paper name, software version and creation
 * time; string properties start as empty strings.
 */
namespace EasyGeneratePaper.Common;

/// <summary>
/// 组卷日志（字段名即 JSON 字段名）。
/// </summary>
public class GeneratePaperLog
{
    public string UserNumber { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string PaperName { get; set; } = string.Empty;

    public string SoftwareVersion { get; set; } = string.Empty;

    public DateTime CreateTime { get; set; }
}
