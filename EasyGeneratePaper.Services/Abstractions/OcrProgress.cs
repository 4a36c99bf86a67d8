namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR任务进度。
/// </summary>
public sealed record OcrProgress(
    OcrStage Stage,
    string Message,
    double? Percent = null,
    int? TotalPages = null,
    int? ProcessedPages = null);
