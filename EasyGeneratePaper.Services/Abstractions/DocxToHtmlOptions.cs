using System;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// DOCX 转 HTML 动态参数。
/// </summary>
public sealed record DocxToHtmlOptions
{
    /// <summary>
    /// 单文件超时上界（秒）。
    /// </summary>
    public const int MaxSingleFileTimeoutSeconds = 600;

    /// <summary>
    /// A null value means no per-file timeout is set here.
    /// </summary>
    public int? SingleFileTimeoutSeconds { get; init; }

    public int? HtmlPixelsPerInch { get; init; }

    /// <summary>
    /// 按公式数量计算单文件超时。
    /// </summary>
    /// <param name="formulaCount">公式（math）子节点数量。</param>
    /// <returns>20 秒加每个公式 0.5 秒（向上取整）的超时配置。</returns>
    public static DocxToHtmlOptions FromFormulaCount(int formulaCount)
    {
        return new DocxToHtmlOptions
        {
            SingleFileTimeoutSeconds = 20 + (int)Math.Ceiling(Math.Max(0, formulaCount) * 0.5)
        };
    }

    /// <summary>
    /// 无法得知公式数量时使用上界 600s，最安全。
    /// </summary>
    /// <returns>最大降级配置。</returns>
    public static DocxToHtmlOptions FromUnknownFormulaCount()
    {
        return new DocxToHtmlOptions
        {
            SingleFileTimeoutSeconds = MaxSingleFileTimeoutSeconds
        };
    }
}
