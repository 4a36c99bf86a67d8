/*
 * Declares a batch lookup that returns question metadata keyed by test question id for the given
 * ids.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

public interface IQuestionMetadataService
{
    /// <summary>
    /// 批量查询题目元信息
    /// </summary>
    Task<IReadOnlyDictionary<long, QuestionMetadataDto>> GetMetadataAsync(IReadOnlyList<long> testQuestionIds, CancellationToken ct = default);
}
