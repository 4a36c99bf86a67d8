using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 用户服务接口
/// </summary>
public interface IUserService
{
    /// <summary>
    /// 注册新用户
    /// </summary>
    /// <param name="request">注册请求</param>
    /// <returns>注册结果</returns>
    Task<ServiceResult<UserDto>> RegisterAsync(RegisterRequest request);

    /// <summary>
    /// 通过手机号获取用户信息
    /// </summary>
    /// <param name="phone">手机号</param>
    /// <returns>用户信息</returns>
    Task<ServiceResult<UserDto>> GetByPhoneAsync(string phone);

    /// <summary>
    /// 通过 Id 获取用户信息
    /// </summary>
    Task<ServiceResult<UserDto>> GetByIdAsync(long id);

    /// <summary>
    /// 重置密码
    /// </summary>
    /// <param name="request">重置密码请求</param>
    /// <returns>操作结果</returns>
    Task<ServiceResult> ResetPasswordAsync(ResetPasswordRequest request);

    /// <summary>
    /// 验证手机号和邮箱是否匹配
    /// </summary>
    /// <param name="phone">手机号</param>
    /// <param name="email">邮箱</param>
    /// <returns>验证结果</returns>
    Task<ServiceResult> ValidateIdentityAsync(string phone, string email);
}
