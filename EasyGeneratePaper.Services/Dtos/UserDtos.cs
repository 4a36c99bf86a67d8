using System.ComponentModel.DataAnnotations;

namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 用户信息DTO，不含密码
/// </summary>
public class UserDto
{
    // 用户ID
    public long Id { get; set; }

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
}

/// <summary>
/// 注册请求DTO，密码为明文
/// </summary>
public class RegisterRequest
{
    // 用户姓名
    [Required(ErrorMessage = "请输入姓名")]
    [StringLength(50)]
    public string UserName { get; set; } = string.Empty;

    // 手机号
    [Required(ErrorMessage = "请输入手机号")]
    [RegularExpression(@"^1[3-9]\d{9}$", ErrorMessage = "手机号格式不正确")]
    public string? Phone { get; set; }

    // 用户编号
    public string? UserNumber { get; set; }

    // 邮箱
    [RegularExpression(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9\-]+(\.[a-zA-Z0-9\-]+)*\.[a-zA-Z]{2,}$",
        ErrorMessage = "邮箱格式不正确")]
    public string? Email { get; set; }

    // 科目
    [Required(ErrorMessage = "请输入科目")]
    public string? Subject { get; set; }

    // 用户密码（明文）
    [Required(ErrorMessage = "请输入密码")]
    [StringLength(50)]
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// 重置密码请求DTO，以注册手机号和邮箱确认身份
/// </summary>
public class ResetPasswordRequest
{
    // 注册手机号
    [Required(ErrorMessage = "请输入注册手机号")]
    [RegularExpression(@"^1[3-9]\d{9}$", ErrorMessage = "手机号格式不正确")]
    public string Phone { get; set; } = string.Empty;

    // 注册邮箱
    [Required(ErrorMessage = "请输入注册邮箱")]
    [RegularExpression(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9\-]+(\.[a-zA-Z0-9\-]+)*\.[a-zA-Z]{2,}$",
        ErrorMessage = "邮箱格式不正确")]
    public string Email { get; set; } = string.Empty;

    // 新密码（明文）
    [Required(ErrorMessage = "请输入新密码")]
    [StringLength(50)]
    public string NewPassword { get; set; } = string.Empty;
}
