using System.ComponentModel.DataAnnotations;

namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 登录请求DTO，包含手机号和密码（明文）
/// </summary>
public class LoginRequest
{
    // 用户手机号
    [Required(ErrorMessage = "请输入手机号")]
    [RegularExpression(@"^1[3-9]\d{9}$", ErrorMessage = "手机号格式不正确")]
    public string Phone { get; set; } = string.Empty;

    // 用户密码（明文）
    [Required(ErrorMessage = "请输入密码")]
    [StringLength(50)]
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// 登录结果DTO，包含登录成功用户的核心公开信息，仅返回非敏感数据
/// </summary>
public class LoginResult
{
    // 用户ID（用于后续业务操作关联）
    public long UserId { get; set; }

    // 用户姓名
    public string? UserName { get; set; }

    // 用户编号
    public string? UserNumber { get; set; }

    // 手机号
    public string? Phone { get; set; }

    // 邮箱
    public string? Email { get; set; }

    // 科目
    public string? Subject { get; set; }

    // 登录时间
    public DateTime LoginTime { get; set; }
}
