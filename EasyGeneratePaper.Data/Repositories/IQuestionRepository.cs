using EasyGeneratePaper.Data.Entities;

namespace EasyGeneratePaper.Data.Repositories;

/// <summary>
/// 题目实体仓储接口，提供题目相关的数据访问方法
/// </summary>
public interface IQuestionRepository : IRepository<TestQuestionAudited>
{
    /// <summary>
    /// 根据题目类型ID获取题目列表
    /// </summary>
    /// <param name="testQuestionType">题目类型ID</param>
    /// <returns>题目列表</returns>
    Task<List<TestQuestionAudited>> GetByTypeAsync(long testQuestionType);

    /// <summary>
    /// 根据知识点ID获取题目列表
    /// </summary>
    /// <param name="testPointId">知识点ID</param>
    /// <returns>题目列表</returns>
    Task<List<TestQuestionAudited>> GetByPointIdAsync(long testPointId);

    /// <summary>
    /// 根据题目来源获取题目列表
    /// </summary>
    /// <param name="testQuestionOrgin">题目来源</param>
    /// <returns>题目列表</returns>
    Task<List<TestQuestionAudited>> GetByOriginAsync(long testQuestionOrgin);
    /// <summary>
    /// Returns rows for duplicate checking over the question bank, using a lighter shape than the
    /// full audited question entity.
    /// </summary>
    Task<List<TestQuestionDuplicateCheck>> GetDuplicateCheckListAsync();
    /// <summary>
    /// Returns each question's content paired with its source, as a separate projection, not full
    /// audited questions.
    /// </summary>
    Task<List<TestQuestionContentSource>> GetContentSourceListAsync();
}
