using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 判重复核窗口的读取与决议服务。
/// </summary>
public interface IQuestionDuplicateCheckReviewService
{
    /// <summary>
    /// 取一条待复核的结果，返回对比 DTO。
    /// </summary>
    Task<QuestionDuplicateReviewItemDto> GetNextPendingAsync(string? baseDirectory = null, CancellationToken ct = default);

    /// <summary>
    /// 确认为新题（非重复）。
    /// </summary>
    Task ConfirmAsNewAsync(long resultId, long duplicateCheckTestQuestionId, CancellationToken ct = default);

    /// <summary>
    /// 确认为重复题。
    /// </summary>
    Task ConfirmAsDuplicateAsync(long resultId, long duplicateCheckTestQuestionId, string? baseDirectory = null, CancellationToken ct = default);

    /// <summary>
    /// 待复核条数。
    /// </summary>
    Task<int> GetPendingCountAsync(CancellationToken ct = default);
}
