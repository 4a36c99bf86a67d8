/*
 * Counts every row in TestQuestionContentSource through SqlSugar and returns the total.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 题库题目数量服务实现。
/// 通过 SqlSugar 查询 TestQuestionContentSource 表返回总条数。
/// </summary>
public sealed class QuestionCountService : IQuestionCountService
{
    private readonly ISqlSugarClient _db;

    public QuestionCountService(ISqlSugarClient db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<int> GetTotalQuestionCountAsync(CancellationToken ct = default)
    {
        // Any exception, cancellation included, yields 0, so callers cannot tell a failure from an
        // empty table.
        try
        {
            return await _db.Queryable<TestQuestionContentSource>()
                .CountAsync(ct)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 查询失败时返回 0。
            return 0;
        }
    }
}
