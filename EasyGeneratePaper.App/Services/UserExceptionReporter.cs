/*
 * Posts a UserException to the backend as JSON and turns every failure into a warning log, so the
 * returned task completes without throwing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using EasyGeneratePaper.Common;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 异常自动回传实现：
/// POST /api/userException/saveUserException，JSON：
/// { "UserNumber","PhoneNumber","ExceptionMessage","SoftwareVersion","ExceptionTime" }。
/// 回传失败不影响正常使用：所有异常（含网络超时）一律 catch 后仅写 Warning 日志，绝不向外抛出。
/// </summary>
public sealed class UserExceptionReporter : IUserExceptionReporter
{
    /// <summary>全局单例 JSON 选项（字段名与后端约定完全一致，无需命名策略）。</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    private readonly HttpClient _httpClient;
    private readonly ILogger<UserExceptionReporter> _logger;

    public UserExceptionReporter(HttpClient httpClient, ILogger<UserExceptionReporter> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task ReportAsync(UserException exception, CancellationToken ct = default)
    {
        try
        {
            // With no naming policy, the JSON keys keep the C# property names exactly. A
            // non-success status does not throw here, so the body is read only to put the
            // backend's reason into the log.
            using var response = await _httpClient.PostAsJsonAsync(RemoteServiceConfig.SaveUserExceptionUrl, exception, JsonOptions, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                _logger.LogWarning("异常上报被后端拒绝（HTTP {StatusCode}，不影响软件使用）：{Body}", (int)response.StatusCode, body);
            }
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation through ct, so a cancelled report is logged as a
            // failure instead of being rethrown.
            _logger.LogWarning(ex, "异常上报失败：{Reason}", ex.Message);
        }
    }
}
