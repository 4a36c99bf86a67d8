using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 试卷导出后处理（收尾）服务抽象
/// </summary>
public interface IPaperExportFinalizeService
{
    /// <summary>
    /// 执行导出后的收尾处理。
    /// </summary>
    Task FinalizeExportAsync(
        PaperExportFinalizeRequest request,
        CancellationToken ct = default);
}
