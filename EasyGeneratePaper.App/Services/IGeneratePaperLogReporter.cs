using EasyGeneratePaper.Common;

namespace EasyGeneratePaper.App.Services;

/// <summary>组卷日志上报服务（fire-and-forget）。</summary>
public interface IGeneratePaperLogReporter
{
    /// <summary>异步上报日志。</summary>
    /// <param name="log">日志实体。</param>
    /// <param name="ct">取消令牌。</param>
    Task ReportAsync(GeneratePaperLog log, CancellationToken ct = default);
}
