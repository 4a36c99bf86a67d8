using SqlSugar;
using System.Linq.Expressions;

namespace EasyGeneratePaper.Data.Repositories;

/// <summary>
/// 通用仓储基接口，定义基础的增删改查方法
/// </summary>
/// <typeparam name="T">实体类型</typeparam>
public interface IRepository<T> where T : class, new()
{
    /// <summary>
    /// 根据ID获取实体
    /// </summary>
    /// <param name="id">实体ID</param>
    /// <returns>实体对象</returns>
    Task<T?> GetByIdAsync(object id);

    /// <summary>
    /// 获取所有实体数据列表
    /// </summary>
    /// <returns>实体列表</returns>
    Task<List<T>> GetListAsync();

    /// <summary>
    /// 插入单个实体
    /// </summary>
    /// <param name="entity">实体对象</param>
    /// <returns>受影响的行数</returns>
    Task<int> InsertAsync(T entity);

    /// <summary>
    /// 批量插入实体
    /// </summary>
    /// <param name="entities">实体列表</param>
    /// <returns>受影响的行数</returns>
    Task<int> InsertRangeAsync(List<T> entities);

    /// <summary>
    /// 更新单个实体
    /// </summary>
    /// <param name="entity">实体对象</param>
    /// <returns>受影响的行数</returns>
    Task<int> UpdateAsync(T entity);

    /// <summary>
    /// 批量更新实体
    /// </summary>
    /// <param name="entities">实体列表</param>
    /// <returns>受影响的行数</returns>
    Task<int> UpdateRangeAsync(List<T> entities);

    /// <summary>
    /// 根据ID删除实体
    /// </summary>
    /// <param name="id">实体ID</param>
    /// <returns>受影响的行数</returns>
    Task<int> DeleteAsync(object id);

    /// <summary>
    /// 批量删除实体
    /// </summary>
    /// <param name="ids">ID集合</param>
    /// <returns>受影响的行数</returns>
    Task<int> DeleteRangeAsync(IEnumerable<object> ids);

    /// <summary>
    /// 获取查询构造器，用于复杂的查询、分页、条件过滤等操作
    /// 可使用 WhereIF 代替 Where 方法，如：Queryable().WhereIF(whereExpression != null, whereExpression).ToListAsync()
    /// </summary>
    /// <returns>可查询对象</returns>
    ISugarQueryable<T> Queryable();
}
