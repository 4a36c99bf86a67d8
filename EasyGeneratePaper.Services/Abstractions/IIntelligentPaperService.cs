using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 智能组卷服务。
/// </summary>
public interface IIntelligentPaperService
{
    /// <summary>
    /// 根据智能组卷请求生成组卷结果。
    /// </summary>
    Task<IntelligentPaperGenerateResultDto> GenerateAsync(
        IntelligentPaperRequest request, IProgress<GeneticAlgorithmProgress>? progress = null, CancellationToken ct = default
    );
}
