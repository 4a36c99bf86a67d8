/*
 * Adds exact-match reads for audited questions on top of the generic repository. It also reads the
 * whole duplicate-check and content-source tables through the same client.
 */
using EasyGeneratePaper.Data.Entities;
using SqlSugar;

namespace EasyGeneratePaper.Data.Repositories;

/// <summary>
/// 试题仓储实现类（试题表 TestQuestionAudited）
/// </summary>
public class QuestionRepository : Repository<TestQuestionAudited>, IQuestionRepository
{
    /// <summary>
    /// Passes no id generator to the base, so inserts through this repository keep whatever Id the
    /// entity carries, including 0.
    /// </summary>
    public QuestionRepository(ISqlSugarClient db) : base(db)
    {
    }

    /// <summary>
    /// Each filter is an exact match on one id column, and no match gives an empty list.
    /// </summary>
    public Task<List<TestQuestionAudited>> GetByTypeAsync(long testQuestionType)
        => Db.Queryable<TestQuestionAudited>()
            .Where(q => q.TestQuestionType == testQuestionType)
            .ToListAsync();

    public Task<List<TestQuestionAudited>> GetByPointIdAsync(long testPointId)
        => Db.Queryable<TestQuestionAudited>()
            .Where(q => q.TestPointId == testPointId)
            .ToListAsync();

    public Task<List<TestQuestionAudited>> GetByOriginAsync(long testQuestionOrgin)
        => Db.Queryable<TestQuestionAudited>()
            .Where(q => q.TestQuestionOrgin == testQuestionOrgin)
            .ToListAsync();

    /// <summary>
    /// Loads every row with no filter or paging.
    /// </summary>
    public Task<List<TestQuestionDuplicateCheck>> GetDuplicateCheckListAsync()
        => Db.Queryable<TestQuestionDuplicateCheck>().ToListAsync();

    public Task<List<TestQuestionContentSource>> GetContentSourceListAsync()
        => Db.Queryable<TestQuestionContentSource>().ToListAsync();
}
