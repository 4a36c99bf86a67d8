using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 题目审核服务接口
/// </summary>
public interface IQuestionAuditService
{
    /// <summary>
    /// 分页查询待审核题目
    /// </summary>
    Task<QuestionAuditPagedResultDto> GetPagedAsync(int pageIndex, int pageSize, CancellationToken ct = default);

    /// <summary>
    /// 获取待审核题目总数
    /// </summary>
    Task<int> GetPendingCountAsync(CancellationToken ct = default);

    /// <summary>
    /// 审核单条题目
    /// </summary>
    Task AuditAsync(AuditSubmissionDto submission, CancellationToken ct = default);

    /// <summary>
    /// 审核时删除不通过的题目
    /// </summary>
    Task DeleteAsync(long testQuestionId, string? baseDirectory = null, CancellationToken ct = default);
}
