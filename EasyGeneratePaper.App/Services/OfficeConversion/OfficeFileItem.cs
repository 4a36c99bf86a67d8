namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 转换时可选的一组调优参数，通过 <see cref="OfficeFileItem"/> 或 <see cref="OfficeMultiFormatFile"/> 的可选参数
/// <c>Options</c> 传入，例如 <c>new OfficeFileItem(source, target, Options: new OfficeConvertOptions { ... })</c>。
/// </summary>
internal sealed record OfficeConvertOptions
{
    /// <summary>
    /// 单文件（含同一文件依次另存为多种格式的全部 <c>SaveAs2</c>）转换超时（秒）。
    /// 为 <c>null</c> 时使用 <see cref="NetOfficeWordEngine"/> 的 20 秒兜底默认值；小于 1 时按 1 秒处理。
    /// </summary>
    public int? SingleFileTimeoutSeconds { get; init; }

    /// <summary>
    /// HTML 导出图片栅格化密度（像素/英寸）。为 <c>null</c> 时使用 300。
    /// </summary>
    public int? HtmlPixelsPerInch { get; init; }
}

/// <summary>
/// Options null means the engine's defaults apply: 20-second timeout and 300 pixels per inch for
/// HTML.
/// </summary>
internal sealed record OfficeFileItem(string SourcePath, string TargetPath, OfficeConvertOptions? Options = null);
