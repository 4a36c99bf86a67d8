/*
 * Collects OCR settings that the configureOcr callback fills before AddOcrModule copies them into
 * separate validation, Paddle, OwnApi and shared engine option objects. The defaults select the
 * OwnApi engine and leave both tokens empty.
 */
using EasyGeneratePaper.Services.Abstractions;

namespace EasyGeneratePaper.Services.Extensions;

/// <summary>
/// OCR 模块注册配置。默认使用 OwnApi 引擎；百度API需显式在启动时调用 <see cref="ServiceCollectionExtensions.AddOcrModule"/> 传入 Token。
/// </summary>
public sealed class OcrModuleOptions
{
    /// <summary>
    /// OwnApi resolves IOcrEngine to OwnApiOcrEngine; any other value resolves it to
    /// PaddleOcrEngine.
    /// </summary>
    public OcrEngineKind Engine { get; set; } = OcrEngineKind.OwnApi;

    /// <summary>百度星河社区 Access Token（仅百度API 模式需要）。</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>百度API 模式的任务接口地址；为空时使用百度星河社区的地址。</summary>
    public string? PaddleJobsEndpoint { get; set; }

    /// <summary>OwnApi 模式的上游基础地址。</summary>
    public string OwnApiBaseUrl { get; set; } = "https://ocr-api.example/";

    /// <summary>OwnApi 模式的访问 Token。</summary>
    public string OwnApiToken { get; set; } = string.Empty;

    /// <summary>识别模型，默认 PaddleOCR-VL-1.6。</summary>
    public string Model { get; set; } = "PaddleOCR-VL-1.6";

    /// <summary>
    /// This and the two size limits below go, in that order, into OcrFileValidationOptions.
    /// </summary>
    public int MaxPdfPages { get; set; } = 10;

    public long MaxFileSizeBytes { get; set; } = 52_428_800L;

    public long MaxPdfSizeBytes { get; set; } = 5_242_880L;

    /// <summary>可选请求参数键值对（useDocOrientationClassify、useDocUnwarping、useChartRecognition 等）。</summary>
    public IReadOnlyDictionary<string, object?> OptionalPayload { get; set; } = new Dictionary<string, object?>
    {
        ["useDocOrientationClassify"] = false,
        ["useDocUnwarping"] = false,
        ["useChartRecognition"] = false
    };

    /// <summary>
    /// This value and MaxWait reach only the Paddle engine options.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan MaxWait { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// This value and RetryBaseDelay are copied into both the Paddle and the OwnApi engine options.
    /// </summary>
    public int MaxSubmitRetries { get; set; } = 3;

    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(2);
}
