namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR 识别服务门面: 校验 → 调引擎 → 生成产物。
/// </summary>
public interface IOcrRecognitionService
{
    /// <summary>
    /// 校验用户选择的文件是否可发送给 OCR 引擎 (扩展名归类 + 页数限制)。
    /// 失败时通过返回值的 ErrorMessage 反馈。
    /// </summary>
    Task<OcrFileValidationResult> ValidateAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// 执行 OCR 并拿到 markdown / docx 两个产物路径。
    /// </summary>
    /// <param name="filePath">源文件绝对路径 (PDF / PNG / JPG / JPEG / BMP)。</param>
    /// <param name="outputDirectory">输出目录绝对路径。</param>
    /// <param name="progress">状态回调。</param>
    /// <param name="ct">取消令牌, 透传到引擎。</param>
    Task<OcrArtifacts> RecognizeAsync(
        string filePath,
        string outputDirectory,
        IProgress<OcrProgress>? progress = null,
        CancellationToken ct = default);
}
