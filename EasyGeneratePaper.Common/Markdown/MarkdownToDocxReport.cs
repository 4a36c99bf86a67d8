namespace EasyGeneratePaper.Common.Markdown;

/// <summary>
/// 一次 Markdown → OpenXML（Word）转换的逐步统计，用于排查公式 / 图片转换问题。
/// </summary>
public sealed class MarkdownToDocxReport
{
    /// <summary>LaTeX 总公式数（行内 + 整段）。</summary>
    public int MathTotal { get; set; }
    /// <summary>LaTeX 成功解析为 OMML 的公式数。</summary>
    public int MathOk { get; set; }
    /// <summary>LaTeX 解析失败的公式数。</summary>
    public int MathFailed { get; set; }
    /// <summary>Markdown 段落数（非表格）。</summary>
    public int Paragraphs { get; set; }
    /// <summary>成功嵌入的图片数。</summary>
    public int ImagesInlined { get; set; }
    /// <summary>嵌入失败的图片数。</summary>
    public int ImagesFailed { get; set; }
    /// <summary>第一条图片错误信息。</summary>
    public string? FirstImageError { get; set; }

    /// <summary>有失败时为 true，外层可据此提升日志级别。</summary>
    public bool HasWarnings => MathFailed > 0 || ImagesFailed > 0 || ImageErrors.Count > 0;

    /// <summary>人类可读的一行摘要。</summary>
    public string ToSummary() =>
        $"段落 {Paragraphs} 个；公式 {MathOk}/{MathTotal} 成功，失败 {MathFailed}；" +
        $"图片嵌入 {ImagesInlined} 张，失败 {ImagesFailed} 张。";

    /// <summary>
    /// Entries here are not reflected in ToSummary.
    /// </summary>
    public List<string> UnknownCommands { get; } = [];
    public List<string> FailedSamples { get; } = [];
    /// <summary>
    /// A non-empty list makes HasWarnings true even while ImagesFailed stays 0.
    /// </summary>
    public List<string> ImageErrors { get; } = [];
}
