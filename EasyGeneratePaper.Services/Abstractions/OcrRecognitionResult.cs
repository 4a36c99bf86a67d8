namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR解析结果。
/// </summary>
public sealed record OcrRecognitionResult(
    bool Success,
    string Markdown,
    int PageCount,
    string? ErrorMessage,
    string? DocxPath = null)
{
    /// <summary>
    /// 构造成功结果。
    /// </summary>
    /// <param name="markdown">解析得到的Markdown文本。</param>
    /// <param name="pageCount">总页数。</param>
    /// <returns>成功结果实例。</returns>
    public static OcrRecognitionResult Succeed(string markdown, int pageCount)
        => new(Success: true, Markdown: markdown, PageCount: pageCount, ErrorMessage: null);

    /// <summary>
    /// 构造成功结果（携带渲染好的DOCX路径）。
    /// </summary>
    /// <param name="docxPath">渲染后的DOCX文件路径。</param>
    /// <param name="pageCount">总页数。</param>
    /// <returns>成功结果实例。</returns>
    public static OcrRecognitionResult SucceedWithDocx(string docxPath, int pageCount)
        => new(Success: true, Markdown: string.Empty, PageCount: pageCount, ErrorMessage: null, DocxPath: docxPath);

    /// <summary>
    /// 构造失败结果。
    /// </summary>
    /// <param name="errorMessage">错误描述。</param>
    /// <returns>失败结果实例。</returns>
    public static OcrRecognitionResult Fail(string errorMessage)
        => new(Success: false, Markdown: string.Empty, PageCount: 0, ErrorMessage: errorMessage);
}
