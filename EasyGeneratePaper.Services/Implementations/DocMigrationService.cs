/*
 * Scans a fixed bank folder under a base directory for .doc files and sorts them into two groups:
 * those whose docx and any needed html already exist, and those still missing an output. Finished
 * sources are then moved into a backup subfolder. Start runs MigrateAsync once on the thread pool,
 * under a lock, and stores the task and its cancellation source, which WaitForCompletionAsync and
 * CancelAndWaitAsync later read under the same lock. Pending files go through in batches of 20:
 * missing docx are made through one converter session, then html is made from existing docx
 * through a second session. A source is backed up only after its docx and any required html are on
 * disk. Errors and cancellation are logged, not thrown, so a later run rescans and retries
 * whatever is left.
 */
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 启动期 doc→docx/html 懒迁移服务实现。
/// 扫描 <c>{目录}/ExerciseBank/*.doc</c>，缺 docx 或缺对应 html 的都进
/// 待迁移队列，按批次生成 docx 与 html；
/// WPS 之类软件遗留的锁文件(<c>~$</c> 前缀或隐藏属性)跳过不留痕。
/// 迁移认"输出齐不齐"而非"有没有 docx"：docx/html 任一缺失都会重做；
/// 只有确认输出齐全后才备份原 doc，中途失败不会有副作用。
/// </summary>
public sealed class DocMigrationService : IDocMigrationService
{
    /// <summary>题库文档目录名（用户数据目录下的固定名称）。</summary>
    private const string BankDirectoryName = "ExerciseBank";

    /// <summary>每轮迁移批次大小，把大量 doc 的 docx/html 生成切成小批操作。</summary>
    private const int ConvertBatchSize = 20;

    /// <summary>
    /// Sessions are opened from these two converters only when at least one file is pending, and
    /// are disposed at the end of the run.
    /// </summary>
    private readonly IDocMigrationConverter _converter;
    private readonly IDocxToHtmlConverter _htmlConverter;
    private readonly ILogger<DocMigrationService> _logger;

    /// <summary>
    /// 后台迁移任务的取消源；<see cref="CancelAndWaitAsync"/> 会 cancel 它用于优雅中断。
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// <see cref="Start"/> 启动的后台任务；<see cref="_sync"/> 保护它保证只调度一次。
    /// </summary>
    private Task? _migrationTask;

    /// <summary>保护 <see cref="_cts"/> 与 <see cref="_migrationTask"/> 的读写。</summary>
    private readonly object _sync = new();

    /// <summary>创建迁移服务。</summary>
    public DocMigrationService(
        IDocMigrationConverter converter,
        IDocxToHtmlConverter htmlConverter,
        ILogger<DocMigrationService> logger)
    {
        _converter = converter;
        _htmlConverter = htmlConverter;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>
    /// 用 <c>Task.Run</c> 把迁移推到线程池，不阻塞 UI；重复调用只会调度一次。
    /// </remarks>
    public void Start(string? baseDirectory = null, IProgress<DocMigrationProgress>? progress = null)
    {
        lock (_sync)
        {
            // Once set, the task is never cleared, so even after it finishes, later calls schedule
            // nothing; MigrateAsync can still be called directly.
            if (_migrationTask != null)
                return;
            // The source is created under the lock before the task runs, so CancelAndWaitAsync,
            // which takes the same lock, always sees the token the scheduled task received.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _migrationTask = Task.Run(async () =>
                await MigrateAsync(baseDirectory, token, progress).ConfigureAwait(false));
        }
    }

    /// <inheritdoc />
    public async Task MigrateAsync(
        string? baseDirectory = null,
        CancellationToken ct = default,
        IProgress<DocMigrationProgress>? progress = null)
    {
        // A null or whitespace base falls back to AppContext.BaseDirectory; html output is placed
        // under this root, not under the bank folder.
        var root = ResolveBaseDirectory(baseDirectory);
        try
        {
            var bankDir = Path.Combine(root, BankDirectoryName);
            if (!Directory.Exists(bankDir))
            {
                _logger.LogInformation("ExerciseBank 目录不存在，跳过 doc 迁移：{BankDir}", bankDir);
                return;
            }

            // Scanning runs inside the try, so enumeration IO errors end in the logged catch below
            // instead of faulting the caller.
            var (complete, pending) = ScanAndClassify(bankDir, root, ct);
            if (pending.Count == 0 && complete.Count == 0)
            {
                _logger.LogInformation("ExerciseBank 目录下无可迁移的 .doc 文件，跳过");
                return;
            }
            _logger.LogInformation(
                "开始 doc→docx/html 迁移：扫描到 {Total} 个 .doc 文件（待转换 {Pending}，已完成 {Complete}）",
                complete.Count + pending.Count, pending.Count, complete.Count);

            var convertedCount = 0;
            var htmlCount = 0;
            var backedUpCount = 0;
            var failedSources = new List<string>();

            // 已确认输出齐全但还没收尾的 doc，直接补备份（防止上次进程挂在备份前）。
            foreach (var source in complete)
            {
                // Cancellation is checked between files, so moves already done stay done.
                ct.ThrowIfCancellationRequested();
                // A failed move returns false and leaves the doc in place; the next scan sees it
                // complete again and retries the backup.
                if (BackupDoc(source))
                    backedUpCount++;
            }

            if (pending.Count > 0)
            {
                // The output folders are created only when there is work, before any html is
                // written.
                EnsureHtmlDirectories(root);

                // The html session is opened inside this try, so the docx session is still
                // disposed if opening the html session throws; the html session is disposed first.
                var session = await _converter.BeginSessionAsync(ct).ConfigureAwait(false);
                try
                {
                    var htmlSession = await _htmlConverter.BeginSessionAsync(ct).ConfigureAwait(false);
                    try
                    {
                        for (var offset = 0; offset < pending.Count; offset += ConvertBatchSize)
                        {
                            ct.ThrowIfCancellationRequested();
                            // GetRange clamps the last batch: for example, 45 pending gives
                            // offsets 0, 20 and 40 with sizes 20, 20 and 5.
                            var batch = pending.GetRange(offset, Math.Min(ConvertBatchSize, pending.Count - offset));

                            // Entries pending only for html already have a docx and skip
                            // conversion here.
                            var docxItems = batch
                                .Where(f => !File.Exists(f.DocxPath))
                                .Select(f => new DocMigrationFile(f.SourcePath, f.DocxPath))
                                .ToList();
                            if (docxItems.Count > 0)
                                await session.ConvertBatchAsync(docxItems, ct).ConfigureAwait(false);

                            // Existence is checked after conversion, so a docx that failed in this
                            // batch gets no html attempt and its source is counted as failed
                            // below.
                            var htmlItems = batch
                                .Where(f => f.HtmlPath != null && File.Exists(f.DocxPath))
                                .Select(f => new DocxToHtmlFile(f.DocxPath, f.HtmlPath!))
                                .ToList();
                            if (htmlItems.Count > 0)
                                await htmlSession.ConvertBatchAsync(htmlItems, ct).ConfigureAwait(false);

                            foreach (var item in batch)
                            {
                                // 核对输出是否齐全，齐全了才备份。
                                var docxExists = File.Exists(item.DocxPath);
                                // A null HtmlPath means either the name maps to no html or the
                                // html already existed at scan time, so it counts as present.
                                var htmlExists = item.HtmlPath == null || File.Exists(item.HtmlPath);
                                if (docxExists && htmlExists)
                                {
                                    if (BackupDoc(item.SourcePath))
                                        backedUpCount++;
                                }
                                else
                                {
                                    failedSources.Add(item.SourcePath);
                                }
                                // These counters count files present after the batch, not work
                                // done now: an entry pending only for html still adds to
                                // convertedCount.
                                if (docxExists)
                                    convertedCount++;
                                if (htmlExists)
                                    htmlCount++;
                            }

                            // Because GetRange already clamps, this minimum always equals offset
                            // plus the batch size.
                            _logger.LogInformation(
                                "doc→docx/html 迁移进度：已处理 {Processed}/{Total}，备份 {BackedUp}，HTML 生成 {Html}，累计失败 {Failed}",
                                Math.Min(offset + batch.Count, pending.Count),
                                pending.Count, backedUpCount, htmlCount, failedSources.Count);
                            // Progress is reported once per batch, after the backups for that
                            // batch.
                            progress?.Report(new DocMigrationProgress(
                                pending.Count,
                                Math.Min(offset + batch.Count, pending.Count),
                                convertedCount,
                                backedUpCount,
                                failedSources.Count,
                                htmlCount));
                        }
                    }
                    finally
                    {
                        await htmlSession.DisposeAsync();
                    }
                }
                finally
                {
                    await session.DisposeAsync();
                }
            }

            _logger.LogInformation(
                "doc→docx/html 迁移完成：扫描 {Total} 个，转换成功 {Converted} 个，HTML 生成 {Html} 个，失败 {Failed} 个，备份 {BackedUp} 个",
                complete.Count + pending.Count,
                convertedCount, htmlCount, failedSources.Count, backedUpCount);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is swallowed, so the task returned by CancelAndWaitAsync completes
            // normally instead of ending as canceled.
            _logger.LogWarning("doc→docx/html 迁移被取消");
        }
        catch (Exception ex)
        {
            // Any other failure, including from the converters, ends the run here; files already
            // moved to backup stay there.
            _logger.LogError(ex, "doc→docx/html 迁移失败（下次启动将重试）");
        }
    }

    /// <inheritdoc />
    public Task<int> GetPendingDocCountAsync(string? baseDirectory = null)
    {
        var root = ResolveBaseDirectory(baseDirectory);
        try
        {
            var bankDir = Path.Combine(root, BankDirectoryName);
            if (!Directory.Exists(bankDir))
                return Task.FromResult(0);

            // The scan runs synchronously on the calling thread; complete items are ignored even
            // though they may still await backup.
            var (_, pending) = ScanAndClassify(bankDir, root, CancellationToken.None);
            return Task.FromResult(pending.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "探测待转换 doc 数量失败（按 0 处理）");
            return Task.FromResult(0);
        }
    }

    /// <inheritdoc />
    public Task WaitForCompletionAsync()
    {
        lock (_sync)
        {
            // Before Start has scheduled anything, callers get an already completed task.
            return _migrationTask ?? Task.CompletedTask;
        }
    }

    /// <inheritdoc />
    public Task CancelAndWaitAsync()
    {
        lock (_sync)
        {
            // Cancel only signals the token; the returned task is the same one
            // WaitForCompletionAsync gives.
            _cts?.Cancel();
            return _migrationTask ?? Task.CompletedTask;
        }
    }

    // ---------------- 扫描与分类 ----------------

    /// <summary>
    /// 枚举 ExerciseBank 下的 doc（排除 ~$ 锁文件）并按"输出齐不齐"分两批：
    /// complete = docx 与对应 html 都已齐全（只需补备份），
    /// pending  = 缺 docx 或缺对应 html（需要转换或生成 HTML）。
    /// </summary>
    private (List<string> Complete, List<PendingDocMigration> Pending) ScanAndClassify(
        string bankDir,
        string root,
        CancellationToken ct)
    {
        // The wildcard can also match .docx on Windows, because a three-character extension
        // pattern matches longer extensions, so the exact extension is checked again.
        var allDocs = Directory.GetFiles(bankDir, "*.doc", SearchOption.TopDirectoryOnly)
            .Where(f => Path.GetExtension(f).Equals(".doc", StringComparison.OrdinalIgnoreCase))
            .Where(f => !IsWordLockFile(f))
            .ToList();

        var complete = new List<string>();
        var pending = new List<PendingDocMigration>();
        foreach (var docPath in allDocs)
        {
            ct.ThrowIfCancellationRequested();
            // The docx target sits beside the doc with the same name, so a docx that already
            // exists there is accepted as output.
            var docxPath = Path.ChangeExtension(docPath, ".docx");
            string? htmlPath = ResolveHtmlPath(docPath, root);
            // 输出齐不齐：docx 缺或对应 html 缺都算 pending。
            var docxMissing = !File.Exists(docxPath);
            // Html counts as missing only when the file name maps to an html target.
            var htmlMissing = htmlPath != null && !File.Exists(htmlPath);

            if (!docxMissing && !htmlMissing)
            {
                complete.Add(docPath);
            }
            else
            {
                // HtmlPath is kept only when the html is missing, so an existing html is never
                // regenerated even when the docx is rebuilt.
                pending.Add(new PendingDocMigration(
                    docPath,
                    docxPath,
                    htmlMissing ? htmlPath : null));
            }
        }
        return (complete, pending);
    }

    /// <summary>
    /// A name with 答案 is checked first, so a name such as 第1章题目答案 goes to HTML/Answer/第1章题目答案.html;
    /// a name containing neither word has no html target.
    /// </summary>
    private static string? ResolveHtmlPath(string docPath, string root)
    {
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(docPath);
        if (fileNameWithoutExtension.Contains("答案", StringComparison.Ordinal))
            return Path.Combine(root, "HTML", "Answer", fileNameWithoutExtension + ".html");
        if (fileNameWithoutExtension.Contains("题目", StringComparison.Ordinal))
            return Path.Combine(root, "HTML", "Question", fileNameWithoutExtension + ".html");
        return null;
    }

    /// <summary>提前创建 HTML 输出目录，避免批转换协议中途才依赖目录副作用。</summary>
    private static void EnsureHtmlDirectories(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "HTML", "Question"));
        Directory.CreateDirectory(Path.Combine(root, "HTML", "Answer"));
    }

    /// <summary>
    /// 识别 WPS/Word 的锁文件：<c>~$</c> 前缀或 Hidden 属性。
    /// 属性读取失败（权限等）不当锁文件处理——宁可放进后续流程报警也不静默丢失真题。
    /// </summary>
    private bool IsWordLockFile(string path)
    {
        // The prefix test needs no file system call, so it runs before the attribute read.
        if (Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal))
            return true;
        try
        {
            return (File.GetAttributes(path) & FileAttributes.Hidden) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable attributes leave the file in the scan as a real doc.
            _logger.LogWarning(ex, "读取文件属性失败（可忽略，按非锁文件处理）：{FilePath}", path);
            return false;
        }
    }

    /// <summary>把原 doc 移入同目录 backup 子目录；失败不抛出而记日志。</summary>
    private bool BackupDoc(string docPath)
    {
        try
        {
            // The backup folder sits inside the bank folder, and the scan is top-level only, so
            // moved files are never found again.
            var backupDir = Path.Combine(Path.GetDirectoryName(docPath)!, "backup");
            Directory.CreateDirectory(backupDir);
            var backupPath = Path.Combine(backupDir, Path.GetFileName(docPath));
            // A backup that already exists with the same name is replaced.
            File.Move(docPath, backupPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "备份 doc 文件失败（可忽略，下次重试）：{DocPath}", docPath);
            return false;
        }
    }

    private static string ResolveBaseDirectory(string? baseDirectory)
        => string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : baseDirectory;

    /// <summary>
    /// 待迁移文档记录；HtmlPath 为 null 表示无需生成 HTML。
    /// </summary>
    /// <remarks>使用 record，由编译器合成 Deconstruct 与 with 表达式。</remarks>
    /// <param name="SourcePath">原始 doc 绝对路径。</param>
    /// <param name="DocxPath">目标 docx 绝对路径。</param>
    /// <param name="HtmlPath">目标 html 绝对路径，null 表示无需生成 HTML。</param>
    private sealed record PendingDocMigration(
        string SourcePath,
        string DocxPath,
        string? HtmlPath);
}
