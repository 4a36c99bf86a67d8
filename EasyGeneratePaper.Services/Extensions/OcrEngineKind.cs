namespace EasyGeneratePaper.Services.Extensions;

/// <summary>
/// OCR 引擎选择。
/// </summary>
public enum OcrEngineKind
{
    /// <summary>
    /// 本机 PaddleOCR 引擎。
    /// </summary>
    Paddle = 0,

    /// <summary>
    /// 自有 OCR API 服务。
    /// </summary>
    OwnApi = 1
}
