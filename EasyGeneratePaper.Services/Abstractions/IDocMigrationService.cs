namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// .doc→.docx 迁移服务接口
/// </summary>
public interface IDocMigrationService
{
    /// <summary>
    /// 启动后台迁移任务（不阻塞调用方）。
    /// </summary>
    /// <param name="baseDirectory">扫描基准目录。</param>
    /// <param name="progress">进度回调（可选）。</param>
    void Start(string? baseDirectory = null, IProgress<DocMigrationProgress>? progress = null);

    /// <summary>
    /// 扫描并转换关联了 .doc 文件的记录。
    /// </summary>
    /// <param name="baseDirectory">扫描基准目录。</param>
    /// <param name="ct">取消令牌。</param>
    /// <param name="progress">进度回调（可选）。</param>
    Task MigrateAsync(string? baseDirectory = null, CancellationToken ct = default, IProgress<DocMigrationProgress>? progress = null);

    /// <summary>
    /// 统计当前仍存在的 .doc 文件数。
    /// </summary>
    /// <param name="baseDirectory">扫描基准目录。</param>
    Task<int> GetPendingDocCountAsync(string? baseDirectory = null);

    /// <summary>
    /// 等待当前迁移任务完成。
    /// </summary>
    Task WaitForCompletionAsync();

    /// <summary>
    /// 取消当前迁移任务并等待其实际退出。
    /// </summary>
    Task CancelAndWaitAsync();
}
