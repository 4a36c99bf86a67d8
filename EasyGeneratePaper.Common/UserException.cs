/*
 * Carries one reported exception: user number, phone, message, software version and time; string
 * properties start as empty strings.
 */
namespace EasyGeneratePaper.Common;

/// <summary>
/// 异常回传内容（字段名即 JSON 字段名）。
/// </summary>
public class UserException
{
    public string UserNumber { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    public string ExceptionMessage { get; set; } = string.Empty;

    public string SoftwareVersion { get; set; } = string.Empty;

    public DateTime ExceptionTime { get; set; }
}
