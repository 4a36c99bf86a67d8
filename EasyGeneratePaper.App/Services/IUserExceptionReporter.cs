using EasyGeneratePaper.Common;

namespace EasyGeneratePaper.App.Services;

/// <summary>用户异常日志上报。</summary>
public interface IUserExceptionReporter
{
    /// <summary>异步上报异常（fire-and-forget）。</summary>
    /// <param name="exception">异常实体。</param>
    /// <param name="ct">取消令牌。</param>
    Task ReportAsync(UserException exception, CancellationToken ct = default);
}
