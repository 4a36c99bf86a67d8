/*
 * Gives any entity type the same async CRUD over one SqlSugar client. Before inserting, it fills
 * an empty snowflake primary key using the optional generator.
 */
using System.Reflection;
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Repositories;

/// <summary>
/// 通用 CRUD 仓储实现类，所有操作封装在 Data 层
/// </summary>
/// <typeparam name="T">实体类型</typeparam>
public class Repository<T> : IRepository<T> where T : class, new()
{
    /// <summary>
    /// Protected so subclasses can build their own queries on the same client.
    /// </summary>
    protected readonly ISqlSugarClient Db;
    /// <summary>
    /// When this is null, automatic id assignment is skipped entirely.
    /// </summary>
    private readonly ISnowflakeIdGenerator? _idGenerator;

    public Repository(ISqlSugarClient db, ISnowflakeIdGenerator? idGenerator = null)
    {
        Db = db;
        _idGenerator = idGenerator;
    }

    /// <summary>
    /// Looks up by the entity's primary key column.
    /// </summary>
    public async Task<T?> GetByIdAsync(object id)
        => await Db.Queryable<T>().InSingleAsync(id);

    public Task<List<T>> GetListAsync()
        => Db.Queryable<T>().ToListAsync();

    public async Task<int> InsertAsync(T entity)
    {
        EnsureSnowflakeId(entity);
        return await Db.Insertable(entity).ExecuteCommandAsync();
    }

    public async Task<int> InsertRangeAsync(List<T> entities)
    {
        // Each entity gets its own id before the single batch insert.
        foreach (var e in entities) EnsureSnowflakeId(e);
        return await Db.Insertable(entities).ExecuteCommandAsync();
    }

    public Task<int> UpdateAsync(T entity)
        => Db.Updateable(entity).ExecuteCommandAsync();

    public Task<int> UpdateRangeAsync(List<T> entities)
        => Db.Updateable(entities).ExecuteCommandAsync();

    public Task<int> DeleteAsync(object id)
        => Db.Deleteable<T>().In(id).ExecuteCommandAsync();

    public Task<int> DeleteRangeAsync(IEnumerable<object> ids)
        => Db.Deleteable<T>().In(ids.ToList()).ExecuteCommandAsync();

    public ISugarQueryable<T> Queryable()
        => Db.Queryable<T>();

    /// <summary>
    /// 对带 [SnowflakeId] 标记且值为空（null / 0）的主键属性自动赋雪花值
    /// </summary>
    private void EnsureSnowflakeId(T entity)
    {
        if (_idGenerator is null) return;

        // 找带 [SugarColumn(IsPrimaryKey = true)] 的属性
        var primaryKey = Db.EntityMaintenance
            .GetEntityInfo<T>().Columns
            .FirstOrDefault(c => c.IsPrimarykey);
        // Only the first primary-key column is considered. Entities without one are inserted
        // untouched.
        if (primaryKey == null) return;

        var attr = primaryKey.PropertyInfo.GetCustomAttribute<SnowflakeIdAttribute>();
        // The key is filled only if that property carries [SnowflakeId].
        if (attr == null) return;

        var current = primaryKey.PropertyInfo.GetValue(entity);
        // Only a long key equal to 0 is replaced. For example, an entity with Id 0 gets a new
        // snowflake id, while one with Id 42 keeps 42. A key of any other type is never filled.
        if (current is long l && l == 0)
        {
            primaryKey.PropertyInfo.SetValue(entity, _idGenerator.NextId());
        }
    }
}
