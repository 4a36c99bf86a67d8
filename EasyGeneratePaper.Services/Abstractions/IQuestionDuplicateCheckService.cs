using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 题目判重服务接口。
/// </summary>
public interface IQuestionDuplicateCheckService
{
    /// <summary>
    /// 执行题目判重。
    /// </summary>
    Task<QuestionDuplicateCheckSummaryDto> CheckDuplicatesAsync(IProgress<QuestionImportProgressDto>? progress = null);

    /// <summary>
    /// 统计重复题目的记录数。
    /// </summary>
    Task<int> GetDuplicateCountAsync();
}
