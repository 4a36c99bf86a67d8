using EasyGeneratePaper.Services.Abstractions;

using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// OCR 识别配额管理服务（task.md §7.4）。
/// <para>
/// 职责：实现 <see cref="IOcrQuotaService"/> 契约；当前不启用平台配额限制，仅在记录使用时输出日志。
/// </para>
/// <para>
/// 运营口径：平台侧不设置统一免费额度——始终返回充足配额，由用户自带的每个 API Key 各自的
/// 免费额度（约 1000 页/月）独立计算是否还能用。空配置（未填任何 Key）由构建 OCR 请求时拦截并提示。
/// </para>
/// <para>
/// 生产对接：请继续实现 <see cref="IOcrQuotaService"/>，并在 <c>Program.cs</c> / 服务装配中替换本默认实现。
/// </para>
/// </summary>
public sealed class OcrQuotaService : IOcrQuotaService
{
    /// <summary>日志记录器。</summary>
    private readonly ILogger<OcrQuotaService> _logger;

    /// <summary>构造配额服务。</summary>
    public OcrQuotaService(ILogger<OcrQuotaService> logger)
    {
        _logger = logger;
    }

    /// <summary>配额总是充足——免费额度由用户自带的 API Key 各自管理（约 1000 页/月/Key）。</summary>
    public Task<bool> CanUseAsync(CancellationToken ct = default)
    {
        // Always true, so callers never stop on a platform limit. Whether a page can still be read
        // depends only on the user's own API key.
        return Task.FromResult(true);
    }

    /// <summary>记录使用量（默认 no-op，仅打日志；生产可扩展为持久化/远程同步）。</summary>
    public Task ConsumeAsync(CancellationToken ct = default)
    {
        // This records nothing. Repeated calls have no effect beyond a debug log line.
        _logger.LogDebug("记录一次 OCR 识别使用（当前未启用配额限制）。");
        return Task.CompletedTask;
    }

    /// <summary>平台未设配额上限。始终返回 <c>null</c>（无限制）——用户自带的 API Key 管理自己的额度。</summary>
    public Task<int?> GetRemainingAsync(CancellationToken ct = default)
    {
        // Null means no limit, not zero remaining. Callers must not treat it as 0.
        return Task.FromResult<int?>(null);
    }
}
