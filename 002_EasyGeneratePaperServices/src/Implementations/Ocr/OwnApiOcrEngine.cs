// Filled by issue 13. Placeholder so that the registration in ServiceCollectionExtensions compiles.
using EasyGeneratePaper.Services.Abstractions;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

public sealed record OwnApiOcrEngineOptions(string BaseUrl, string Token, string Model)
{
    public int MaxSubmitRetries { get; init; }
    public TimeSpan RetryBaseDelay { get; init; }
}

public sealed class OwnApiOcrEngine : IOcrEngine
{
    public string Name => throw new NotImplementedException();

    public Task<OcrRecognitionResult> RecognizeAsync(
        string filePath,
        OcrEngineOptions options,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default)
        => throw new NotImplementedException();
}
