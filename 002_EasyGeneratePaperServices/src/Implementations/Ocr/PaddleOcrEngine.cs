// Filled by issue 13. Placeholder so that the registration in ServiceCollectionExtensions compiles.
using EasyGeneratePaper.Services.Abstractions;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

public sealed record PaddleOcrEngineOptions(string Token, string Model, string JobsEndpoint)
{
    public TimeSpan PollInterval { get; init; }
    public TimeSpan MaxWait { get; init; }
    public int MaxSubmitRetries { get; init; }
    public TimeSpan RetryBaseDelay { get; init; }
}

public sealed class PaddleOcrEngine : IOcrEngine
{
    public string Name => throw new NotImplementedException();

    public Task<OcrRecognitionResult> RecognizeAsync(
        string filePath,
        OcrEngineOptions options,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default)
        => throw new NotImplementedException();
}
