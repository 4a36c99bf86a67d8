using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 批量转换契约：接收 testQuestionId 集合，为各题生成 html。
/// </summary>
public interface IQuestionHtmlGenerationService
{
    /// <summary>
    /// 将指定题目的 docx 转换为 html。
    /// </summary>
    Task ConvertAsync(IReadOnlyList<long> testQuestionIds, string baseDirectory, CancellationToken ct = default, IProgress<QuestionImportProgressDto>? progress = null);
}
