/*
 * Posts a login log entry as JSON and discards whatever comes back.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using EasyGeneratePaper.Common;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 登录日志上送实现（失败忽略）。
/// fire-and-forget 语义：返回 Task，调用方可选择 <c>_ = ReportAsync(...)</c> 不阻塞 UI；
/// 回传失败不影响正常使用，全部异常吞掉绝不向外抛出。
/// </summary>
public sealed class UserLoginLogReporter : IUserLoginLogReporter
{
    /// <summary>全局单例 JSON 选项（字段名与后端约定完全一致，无需命名策略）。</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    private readonly HttpClient _httpClient;

    public UserLoginLogReporter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// 全部异常已被吞掉，登录等热路径不会因上报而被打断。
    /// </summary>
    public async Task ReportAsync(UserLoginLog log, CancellationToken ct = default)
    {
        // Cancellation through ct is caught here as well, so the task never faults or ends as
        // cancelled.
        try
        {
            // The response is disposed unread and its status is never checked, so a rejected log
            // looks the same to callers as an accepted one.
            using var _ = await _httpClient.PostAsJsonAsync(RemoteServiceConfig.UserLoginLogUrl, log, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 失败忽略
        }
    }
}
