namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR 来源类型。按扩展名判定, 决定走哪条 SDK 调用链路。
/// </summary>
public enum OcrSourceKind
{
    /// <summary>PDF 文件 (.pdf)。</summary>
    Pdf,

    /// <summary>图片文件 (.png/.jpg/.jpeg/.bmp)。</summary>
    Image,
}
