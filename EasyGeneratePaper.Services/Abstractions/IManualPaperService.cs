using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 手动组卷服务接口。负责查询候选题目。
/// </summary>
public interface IManualPaperService
{
    /// <summary>
    /// 按本次请求查询题目。
    /// </summary>
    Task<ManualPaperSearchResultDto> SearchAsync(
        ManualPaperSearchRequestDto request,
        CancellationToken ct = default
    );
}
