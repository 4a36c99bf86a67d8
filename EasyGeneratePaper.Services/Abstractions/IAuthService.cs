using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 认证服务接口
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// 用户登录验证
    /// </summary>
    /// <param name="request">登录请求</param>
    /// <returns>登录结果</returns>
    Task<ServiceResult<LoginResult>> LoginAsync(LoginRequest request);
}
