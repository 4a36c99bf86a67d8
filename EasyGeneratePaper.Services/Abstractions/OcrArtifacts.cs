namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// OCR 推理产物：service 返回的两个可用产物 + 统计数据。
/// </summary>
/// <param name="MarkdownPath">模型输出的原始 markdown 绝对路径 (含公式 LaTeX 源码, 复制/保存入口使用)。</param>
/// <param name="DocxPath">已经转换好的 .docx 绝对路径 (预览入口使用)。</param>
/// <param name="PageCount">被识别的总页数 (PDF = 文档页数; Image = 固定 1)。</param>
/// <param name="FormulaCount">识别到的公式总数 (可为 null)。</param>
public sealed record OcrArtifacts(
    string MarkdownPath,
    string DocxPath,
    int PageCount,
    int? FormulaCount = null
);
