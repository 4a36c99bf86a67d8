/*
 * Posts a generate-paper log entry as JSON to a fixed remote endpoint. The caller awaits it but
 * never sees an error: the response, its status code, network failures and cancellation are all
 * discarded.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EasyGeneratePaper.Common;

namespace EasyGeneratePaper.App.Services;

public sealed class GeneratePaperLogReporter : IGeneratePaperLogReporter
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared instead of the camelCase that
    /// PostAsJsonAsync uses by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    private readonly HttpClient _httpClient;

    public GeneratePaperLogReporter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task ReportAsync(GeneratePaperLog log, CancellationToken ct = default)
    {
        try
        {
            using var response = await _httpClient
                .PostAsJsonAsync(RemoteServiceConfig.SaveUserGeneratePaperLogUrl, log, JsonOptions, ct)
                .ConfigureAwait(false);
            // 服务端响应体不重要；无论成功失败调用方都不会因此中断主流程。
        }
        catch (Exception)
        {
            // 日志上报是非关键路径，吞掉异常避免影响调用方。
        }
    }
}
