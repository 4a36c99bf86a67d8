using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 题目更正服务接口
/// </summary>
public interface IQuestionCorrectionService
{
    /// <summary>
    /// 分页搜索待更正题目
    /// </summary>
    Task<QuestionCorrectionPagedResultDto> SearchPagedAsync(
        QuestionCorrectionSearchMode mode,
        string keyword,
        int pageIndex,
        int pageSize,
        CancellationToken ct = default);

    /// <summary>
    /// 加载记录信息
    /// </summary>
    Task<QuestionCorrectionInfoDto> GetInfoAsync(long testQuestionId, CancellationToken ct = default);

    /// <summary>
    /// 逆向审核
    /// </summary>
    Task ReverseAuditAsync(long testQuestionId, CancellationToken ct = default);

    /// <summary>
    /// 删除题目
    /// </summary>
    Task DeleteAsync(long testQuestionId, string? baseDirectory = null, CancellationToken ct = default);
}
