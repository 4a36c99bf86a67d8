using EasyGeneratePaper.Common;

namespace EasyGeneratePaper.App.Services;

/// <summary>登录账号使用日志上报。</summary>
public interface IUserLoginLogReporter
{
    /// <summary>异步上报登录日志（fire-and-forget）。</summary>
    /// <param name="log">日志实体。</param>
    /// <param name="ct">取消令牌。</param>
    Task ReportAsync(UserLoginLog log, CancellationToken ct = default);
}
