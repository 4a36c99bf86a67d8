namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR 推理能力的解耦抽象。
/// </summary>
public interface IOcrEngine
{
    /// <summary>人类可读的引擎名 (用于日志与 UI 错误提示)。</summary>
    string Name { get; }

    /// <summary>
    /// 对单个源文件 (PDF 或图片) 做 OCR 推理。
    /// </summary>
    /// <param name="filePath">源文件绝对路径。</param>
    /// <param name="options">OCR 选项。</param>
    /// <param name="progress">进度回调 (可选)。</param>
    /// <param name="ct">取消令牌。</param>
    Task<OcrRecognitionResult> RecognizeAsync(
        string filePath,
        OcrEngineOptions options,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default);
}
