using EasyGeneratePaper.Data.Entities;

namespace EasyGeneratePaper.Data.Repositories;

/// <summary>
/// 用户仓储接口，提供用户相关的数据访问方法
/// </summary>
public interface IUserRepository : IRepository<SystemUser>
{
    /// <summary>
    /// 根据序号获取用户
    /// </summary>
    Task<SystemUser?> GetByUserNumberAsync(string userNumber);

    /// <summary>
    /// 根据手机号获取用户
    /// </summary>
    Task<SystemUser?> GetByPhoneAsync(string phone);

    /// <summary>
    /// 根据显示名查询（用于重复检查）
    /// </summary>
    Task<SystemUser?> GetByUserNameAsync(string userName);
}
