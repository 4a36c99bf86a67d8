using System.Net.Http.Headers;
using System.Text.Json;
using EasyGeneratePaper.Services.Abstractions;
using static EasyGeneratePaper.Services.Implementations.Ocr.PaddleOcrApiContracts;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// 百度 PaddleOCR 异步任务接口配置。
/// </summary>
/// <param name="Token">Access Token，以 <c>Authorization: bearer</c> 发送；为空时不发请求直接提示。</param>
/// <param name="Model">识别模型。</param>
/// <param name="JobsEndpoint">任务接口地址：POST 提交，GET <c>{JobsEndpoint}/{jobId}</c> 轮询。</param>
public sealed record PaddleOcrEngineOptions(string Token, string Model, string JobsEndpoint)
{
    public TimeSpan PollInterval { get; init; }
    public TimeSpan MaxWait { get; init; }
    public int MaxSubmitRetries { get; init; }
    public TimeSpan RetryBaseDelay { get; init; }
}

/// <summary>
/// 百度 PaddleOCR 引擎：提交任务 → 轮询状态 → 下载 jsonl/md 结果（<see cref="PaddleOcrApiContracts"/>）。
/// 提交遇瞬时性错误按 <see cref="OcrTransientErrorClassifier"/> 指数退避重试。
/// </summary>
public sealed class PaddleOcrEngine : IOcrEngine
{
    internal const string MissingTokenMessage = "未配置识别服务 Token，请先在设置中填写。";

    private readonly HttpClient _httpClient;
    private readonly PaddleOcrEngineOptions _options;

    public PaddleOcrEngine(HttpClient httpClient, PaddleOcrEngineOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public string Name => "百度 PaddleOCR";

    public async Task<OcrRecognitionResult> RecognizeAsync(
        string filePath,
        OcrEngineOptions options,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.Token))
        {
            return OcrRecognitionResult.Fail(MissingTokenMessage);
        }

        // 1. 提交任务。
        var (body, error) = await SubmitAsync(_httpClient, _options.JobsEndpoint, _options.Token, filePath,
            string.IsNullOrEmpty(options.Model) ? _options.Model : options.Model, options.OptionalPayload,
            _options.MaxSubmitRetries, _options.RetryBaseDelay, progress, ct).ConfigureAwait(false);
        var jobId = body is null ? null : JsonSerializer.Deserialize<SubmitJobResponse>(body)?.Data?.JobId;
        if (string.IsNullOrEmpty(jobId))
        {
            return OcrRecognitionResult.Fail(error ?? "识别服务未返回任务编号，请稍后重试。");
        }

        // 2. 轮询任务状态，直到 done / failed 或超过 MaxWait。
        var deadline = DateTime.UtcNow + _options.MaxWait;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(_options.PollInterval, ct).ConfigureAwait(false);
            int status;
            JobStatusResponse? poll;
            try
            {
                using var request = NewRequest(HttpMethod.Get, $"{_options.JobsEndpoint.TrimEnd('/')}/{jobId}", _options.Token);
                using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                status = (int)response.StatusCode;
                poll = TryParse<JobStatusResponse>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            }
            catch (Exception ex) when (OcrTransientErrorClassifier.IsTransientException(ex, ct))
            {
                continue;
            }

            if (status is < 200 or >= 300 || poll?.Code is not (null or 0))
            {
                if (OcrTransientErrorClassifier.IsTransient(status, poll?.Code))
                {
                    continue;
                }

                return OcrRecognitionResult.Fail(OcrTransientErrorClassifier.Describe(status, poll?.Code, poll?.Msg));
            }

            var data = poll?.Data;
            if (data?.State is JobState.Done or JobState.Failed)
            {
                return await ReadResultAsync(_httpClient, data, progress, ct).ConfigureAwait(false);
            }

            var pages = data?.ExtractProgress;
            var pending = data?.State == JobState.Pending;
            progress?.Report(new OcrProgress(
                pending ? OcrStage.Pending : OcrStage.Running,
                pending ? "排队等待识别…" : $"正在识别，已完成 {pages?.ExtractedPages ?? 0}/{pages?.TotalPages?.ToString() ?? "?"} 页…",
                pages?.TotalPages > 0 ? 100.0 * (pages.ExtractedPages ?? 0) / pages.TotalPages.Value : null,
                pages?.TotalPages,
                pages?.ExtractedPages));
        }

        return OcrRecognitionResult.Fail("识别超时，请稍后重试或拆分文件后再识别。");
    }

    /// <summary>
    /// 以 multipart（file、model、optionalPayload）提交文件；瞬时性错误最多重试 <paramref name="maxRetries"/> 次，
    /// 间隔从 <paramref name="baseDelay"/> 起倍增。成功返回响应正文，失败返回可直接展示的提示。
    /// </summary>
    internal static async Task<(string? Body, string? Error)> SubmitAsync(
        HttpClient client, string url, string token, string filePath, string model,
        IReadOnlyDictionary<string, object>? optionalPayload, int maxRetries, TimeSpan baseDelay,
        IProgress<OcrProgress>? progress, CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        for (var attempt = 0; ; attempt++)
        {
            progress?.Report(new OcrProgress(OcrStage.Submitting,
                attempt == 0 ? "正在提交识别任务…" : $"识别服务繁忙，正在第 {attempt} 次重试提交…"));
            try
            {
                using var request = NewRequest(HttpMethod.Post, url, token);
                var form = new MultipartFormDataContent
                {
                    { new ByteArrayContent(bytes), "file", Path.GetFileName(filePath) },
                    { new StringContent(model), "model" }
                };
                if (optionalPayload is not null)
                {
                    form.Add(new StringContent(JsonSerializer.Serialize(optionalPayload)), "optionalPayload");
                }

                request.Content = form;
                using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var head = TryParse<SubmitJobResponse>(body);
                if (response.IsSuccessStatusCode && head?.Code is null or 0)
                {
                    return (body, null);
                }

                var status = (int)response.StatusCode;
                if (!OcrTransientErrorClassifier.IsTransient(status, head?.Code) || attempt >= maxRetries)
                {
                    return (null, OcrTransientErrorClassifier.Describe(status, head?.Code, head?.Msg));
                }
            }
            catch (Exception ex) when (OcrTransientErrorClassifier.IsTransientException(ex, ct))
            {
                if (attempt >= maxRetries)
                {
                    return (null, $"无法连接识别服务，请检查网络后重试。（{ex.Message}）");
                }
            }

            await Task.Delay(baseDelay * Math.Pow(2, attempt), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 读取终态任务的结果：failed 返回失败；done 下载 jsonl（每行取 layoutParsingResults[0].markdown）或 md，
    /// 并把图片相对引用替换为结果给出的 http(s) 地址。
    /// </summary>
    internal static async Task<OcrRecognitionResult> ReadResultAsync(
        HttpClient client, JobStatusData data, IProgress<OcrProgress>? progress, CancellationToken ct)
    {
        if (data.State != JobState.Done)
        {
            return OcrRecognitionResult.Fail(string.IsNullOrWhiteSpace(data.ErrorMsg) ? "识别失败，请稍后重试。" : data.ErrorMsg);
        }

        progress?.Report(new OcrProgress(OcrStage.Downloading, "正在下载识别结果…"));
        var pages = new List<string>();
        var images = new Dictionary<string, string>();
        if (data.ResultUrl?.JsonUrl is { Length: > 0 } jsonUrl)
        {
            var jsonl = await client.GetStringAsync(jsonUrl, ct).ConfigureAwait(false);
            foreach (var line in jsonl.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var markdown = JsonSerializer.Deserialize<JsonlLine>(line)?.Result?.LayoutParsingResults?.FirstOrDefault()?.Markdown;
                pages.Add(markdown?.Text ?? string.Empty);
                foreach (var (path, imageUrl) in markdown?.Images ?? [])
                {
                    images[path] = imageUrl;
                }
            }
        }
        else if (data.ResultUrl?.MdUrl is { Length: > 0 } mdUrl)
        {
            pages.Add(await client.GetStringAsync(mdUrl, ct).ConfigureAwait(false));
        }
        else
        {
            return OcrRecognitionResult.Fail("识别服务未返回结果地址，请重新提交。");
        }

        var text = OcrMarkdownImageResolver.Resolve(string.Join("\n\n", pages), images, out _);
        return OcrRecognitionResult.Succeed(text, data.ExtractProgress?.TotalPages ?? pages.Count);
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, string url, string token)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("bearer", token);
        return request;
    }

    /// <summary>错误响应可能不是 JSON（如网关页面），解析不了时按无业务码处理。</summary>
    private static T? TryParse<T>(string body) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
