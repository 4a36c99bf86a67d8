/*
 * Looks up SystemUser rows by user number, phone or user name, on top of the generic CRUD. Each
 * lookup returns the first matching row.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Repositories;

/// <summary>
/// 用户仓储实现类
/// </summary>
public class UserRepository : Repository<SystemUser>, IUserRepository
{
    /// <summary>
    /// Unlike QuestionRepository, this constructor forwards the generator, so users inserted with
    /// Id 0 get a snowflake id.
    /// </summary>
    public UserRepository(ISqlSugarClient db, ISnowflakeIdGenerator? idGenerator = null) : base(db, idGenerator)
    {
    }

    /// <summary>
    /// No ordering is applied, so if several rows match, which one comes back depends on the
    /// database.
    /// </summary>
    public async Task<SystemUser?> GetByUserNumberAsync(string userNumber)
        => await Db.Queryable<SystemUser>().FirstAsync(u => u.UserNumber == userNumber);

    public async Task<SystemUser?> GetByPhoneAsync(string phone)
        => await Db.Queryable<SystemUser>().FirstAsync(u => u.Phone == phone);

    public async Task<SystemUser?> GetByUserNameAsync(string userName)
        => await Db.Queryable<SystemUser>().FirstAsync(u => u.UserName == userName);
}
