namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR 处理阶段。
/// </summary>
/// <remarks>
/// <see cref="Completed"/> 与 <see cref="Failed"/> 是终态。
/// </remarks>
public enum OcrStage
{
    /// <summary>提交中: 上传文档到上游 (submit)。</summary>
    Submitting,

    /// <summary>上游排队中 (pending)。</summary>
    Pending,

    /// <summary>上游解析中 (running)。</summary>
    Running,

    /// <summary>下载结果中。</summary>
    Downloading,

    /// <summary>本地解析后处理。</summary>
    Parsing,

    /// <summary>处理完成。</summary>
    Completed,

    /// <summary>失败。</summary>
    Failed,
}
