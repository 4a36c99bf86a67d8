namespace EasyGeneratePaper.App.Services;

/// <summary>OCR 设置持久化键。</summary>
public static class OcrSettingKeys
{
    /// <summary>PaddleOCR 在线 API Token。</summary>
    public const string PaddleToken = "Ocr.PaddleToken";

    /// <summary>自有 OCR API Token。</summary>
    public const string OwnApiToken = "Ocr.OwnApiToken";

    /// <summary>自有 OCR API Base URL。</summary>
    public const string OwnApiBaseUrl = "Ocr.OwnApiBaseUrl";
}
