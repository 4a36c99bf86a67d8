/*
 * Records one login event with the user's identity fields, subject, login time, software version
 * and local question count; string properties start as empty strings.
 */
namespace EasyGeneratePaper.Common;

/// <summary>
/// 登录日志（字段名即 JSON 字段名）。
/// </summary>
public class UserLoginLog
{
    public string UserNumber { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public DateTime LoginTime { get; set; }

    public string SoftwareVersion { get; set; } = string.Empty;

    // 本地题库题目总数
    public int QuestionCount { get; set; }
}
