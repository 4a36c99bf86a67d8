namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 文件校验结果：合法性、页数、来源类型、失败原因一次性带出来。
/// 校验不通过时 IsValid=false 并填 ErrorMessage。
/// </summary>
public sealed record OcrFileValidationResult(
    bool IsValid,
    OcrSourceKind Kind,
    int PageCount,
    string? ErrorMessage
)
{
    /// <summary>构造通过的结果。</summary>
    public static OcrFileValidationResult Pass(OcrSourceKind kind, int pageCount) =>
        new(IsValid: true, kind, pageCount, ErrorMessage: null);

    /// <summary>
    /// 构造失败的结果。Kind 固定为 <see cref="OcrSourceKind.Image"/>, PageCount 为 0。
    /// </summary>
    public static OcrFileValidationResult Fail(string errorMessage) =>
        new(IsValid: false, Kind: OcrSourceKind.Image, PageCount: 0, ErrorMessage: errorMessage);
}
