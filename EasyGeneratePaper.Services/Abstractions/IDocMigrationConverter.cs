namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// .doc→.docx 转换会话工厂。
/// </summary>
public interface IDocMigrationConverter
{
    /// <summary>
    /// 启动一个转换会话，返回可复用的会话。
    /// </summary>
    Task<IDocMigrationConversionSession> BeginSessionAsync(CancellationToken ct = default);
}

/// <summary>
/// .doc→.docx 转换会话，实现 IAsyncDisposable。
/// </summary>
public interface IDocMigrationConversionSession : IAsyncDisposable
{
    /// <summary>
    /// 将一小批 .doc 文件转换为 .docx，返回转换失败的源文件路径。
    /// </summary>
    Task<IReadOnlyList<string>> ConvertBatchAsync(IReadOnlyList<DocMigrationFile> files, CancellationToken ct = default);
}
