namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR 总调用次数配额服务。
/// </summary>
public interface IOcrQuotaService
{
    /// <summary>当前是否在配额内。</summary>
    Task<bool> CanUseAsync(CancellationToken ct = default);

    /// <summary>
    /// 累加 1 次调用计数。
    /// </summary>
    Task ConsumeAsync(CancellationToken ct = default);

    /// <summary>
    /// 当前剩余配额, 可能为 null。
    /// </summary>
    Task<int?> GetRemainingAsync(CancellationToken ct = default);
}
