namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>Office 文档转换引擎。</summary>
internal interface IOfficeConversionEngine : IAsyncDisposable
{
    /// <summary>将文件批量转换为指定格式。</summary>
    /// <param name="files">待转换文件。</param>
    /// <param name="fileFormat">目标格式。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度。</param>
    /// <returns>转换失败的源文件路径。</returns>
    Task<IReadOnlyList<string>> ConvertFilesAsync(IReadOnlyList<OfficeFileItem> files, int fileFormat, CancellationToken ct, IProgress<int>? progress = null);

    /// <summary>将文件批量转换为各自的多种格式。</summary>
    /// <param name="files">待转换文件。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度。</param>
    /// <returns>转换失败的源文件路径。</returns>
    Task<IReadOnlyList<string>> ConvertFilesToFormatsAsync(IReadOnlyList<OfficeMultiFormatFile> files, CancellationToken ct, IProgress<int>? progress = null);
}

/// <summary>转换引擎类型。</summary>
internal enum OfficeEngineKind
{
    /// <summary>
    /// None means no usable conversion engine was found.
    /// </summary>
    Word,
    Wps,
    None,
}
