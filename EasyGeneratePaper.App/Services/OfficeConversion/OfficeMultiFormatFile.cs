namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 同一源文件要生成多种 Office 格式输出时的一项输出描述：目标路径 + Word SaveAs2 枚举数值
/// （<c>FileFormat</c>：17=wdFormatPDF，10=wdFormatFilteredHTML）。
/// </summary>
internal sealed record OfficeOutput(string TargetPath, int FileFormat);

/// <summary>
/// 一次多格式转换的输入项：源文件路径 + 一组需要依次导出的输出（通常顺序为 PDF 然后 HTML）。
/// 旧入口 <see cref="IOfficeConversionEngine.ConvertFilesAsync"/> 可通过 <see cref="OfficeFileItem"/> 转换而来，
/// 多格式入口 <see cref="IOfficeConversionEngine.ConvertFilesToFormatsAsync"/> 直接使用本记录。
/// </summary>
internal sealed record OfficeMultiFormatFile(string SourcePath, IReadOnlyList<OfficeOutput> Outputs, OfficeConvertOptions? Options = null);
