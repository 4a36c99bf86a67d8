using System.Text.Json;
using EasyGeneratePaper.Services.Abstractions;
using static EasyGeneratePaper.Services.Implementations.Ocr.PaddleOcrApiContracts;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// 自有 OCR 接口配置：基础地址、Token、模型与提交重试（无轮询参数）。
/// </summary>
public sealed record OwnApiOcrEngineOptions(string BaseUrl, string Token, string Model)
{
    public int MaxSubmitRetries { get; init; }
    public TimeSpan RetryBaseDelay { get; init; }
}

/// <summary>
/// 自有 OCR 接口引擎：与 PaddleOCR 同一契约，一次请求，服务端识别完成后以任务状态（done / failed 与 resultUrl）应答，
/// 再按结果地址下载 markdown。
/// </summary>
public sealed class OwnApiOcrEngine : IOcrEngine
{
    /// <summary>识别接口，相对 <see cref="OwnApiOcrEngineOptions.BaseUrl"/>。</summary>
    private const string RecognizePath = "api/v2/ocr/recognize";

    private readonly HttpClient _httpClient;
    private readonly OwnApiOcrEngineOptions _options;

    public OwnApiOcrEngine(HttpClient httpClient, OwnApiOcrEngineOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public string Name => "自有 OCR 接口";

    public async Task<OcrRecognitionResult> RecognizeAsync(
        string filePath,
        OcrEngineOptions options,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.Token))
        {
            return OcrRecognitionResult.Fail(PaddleOcrEngine.MissingTokenMessage);
        }

        var (body, error) = await PaddleOcrEngine.SubmitAsync(_httpClient, _options.BaseUrl.TrimEnd('/') + "/" + RecognizePath,
            _options.Token, filePath, string.IsNullOrEmpty(options.Model) ? _options.Model : options.Model,
            options.OptionalPayload, _options.MaxSubmitRetries, _options.RetryBaseDelay, progress, ct).ConfigureAwait(false);
        var data = body is null ? null : JsonSerializer.Deserialize<JobStatusResponse>(body)?.Data;
        return data is null
            ? OcrRecognitionResult.Fail(error ?? "识别服务未返回识别结果，请稍后重试。")
            : await PaddleOcrEngine.ReadResultAsync(_httpClient, data, progress, ct).ConfigureAwait(false);
    }
}
