using Microsoft.Extensions.Logging;
using System.IO;
using System.Runtime.InteropServices;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// WPS Office COM 转换引擎实现，直接通过 ProgID 创建 WPS 应用程序实例进行文档转换
/// </summary>
internal sealed class WpsComEngine(string progId, string processName, ILogger logger) : IOfficeConversionEngine, IAsyncDisposable
{
    /// <summary>
    /// Word 文档格式常量：PDF 格式
    /// </summary>
    private const int WdFormatPdf = 17;

    /// <summary>
    /// Word 文档格式常量：过滤的 HTML 格式
    /// </summary>
    private const int WdFormatFilteredHtml = 10;

    /// <summary>
    /// 达到此数量时重建 WPS 进程；周期性重建可重置 WPS 内部累积的缓存/对象状态，防止长时间运行后发生卡死
    /// </summary>
    private const int RestartAfterFileCount = 300;

    /// <summary>
    /// 单文件转换的默认超时时间（秒），当超时时将尝试终止 WPS 进程
    /// </summary>
    private const int DefaultSingleFileTimeoutSeconds = 20;

    /// <summary>
    /// HTML 导出默认像素密度（PPI），WPS 默认 96 PPI 过低，调高后图片更清晰
    /// </summary>
    private const int DefaultHtmlPpi = 300;

    /// <summary>
    /// WPS Application 的 ProgID
    /// </summary>
    private readonly string _progId = progId;

    /// <summary>
    /// 运行 STA 线程，确保所有 COM 调用都在该线程内执行
    /// </summary>
    private readonly StaThreadExecutor _sta = new("WpsComEngine-STA");

    /// <summary>
    /// WPS 进程终止守卫
    /// </summary>
    private readonly OfficeProcessGuard _guard = new(processName, logger);

    /// <summary>
    /// 标记引擎是否已销毁
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// 当前的 WPS 动态 COM 代理对象（Application 实例）
    /// </summary>
    private dynamic? _app;

    /// <summary>
    /// 自上次重建进程以来已成功转换的文件数量
    /// </summary>
    private int _convertedSinceRestart;

    /// <summary>
    /// 异步释放 WPS 引擎及其资源，先退出 WPS Application 再结束 STA 线程
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // This is set before the await so that a second call returns early and
        // ConvertFilesToFormatsAsync rejects new work.
        _disposed = true;

        try
        {
            // After a kill, Quit would only fail against a dead process, so that step is skipped.
            if (_guard.IsKilled)
            {
                // 进程已被强制终止，无法再与之通信，跳过正常退出流程
                _app = null;
                return;
            }

            // 先在 STA 线程内退出并释放 WPS 进程，再关闭线程
            await _sta.InvokeActionAsync(QuitAndReleaseApplication).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "销毁 WPS 转换引擎时出现异常（可忽略）");
        }
        finally
        {
            // The STA thread is shut down even when Quit or the release throws.
            _sta.Dispose();
        }
    }

    /// <summary>
    /// 将指定 Office 文档文件转换为指定格式
    /// </summary>
    /// <param name="files">待转换文件列表，每项包含源路径和目标路径</param>
    /// <param name="fileFormat">输出文件格式代码（如 PDF 或 HTML 格式）</param>
    /// <param name="ct">取消令牌，用于中断转换过程</param>
    /// <param name="progress">可选进度报告，报告已成功转换的文件数</param>
    /// <returns>转换失败的源文件路径列表</returns>
    public Task<IReadOnlyList<string>> ConvertFilesAsync(IReadOnlyList<OfficeFileItem> files, int fileFormat, CancellationToken ct, IProgress<int>? progress = null)
    {
        // Each item becomes a single-output entry, so the multi-format path handles both entry
        // points.
        List<OfficeMultiFormatFile> multiFiles = [.. files.Select(f => new OfficeMultiFormatFile(f.SourcePath, [new OfficeOutput(f.TargetPath, fileFormat)], f.Options))];
        return ConvertFilesToFormatsAsync(multiFiles, ct, progress);
    }

    /// <summary>
    /// 将单个 Office 文件同时导出为多个格式（PDF + HTML），每个文件只打开一次
    /// </summary>
    /// <param name="files">待转换文件列表，每项含一个源路径和多个输出目标</param>
    /// <param name="ct">取消令牌，用于中断转换过程</param>
    /// <param name="progress">可选进度报告，报告已处理的文件数</param>
    /// <returns>转换失败的源文件路径列表</returns>
    public Task<IReadOnlyList<string>> ConvertFilesToFormatsAsync(IReadOnlyList<OfficeMultiFormatFile> files, CancellationToken ct, IProgress<int>? progress = null)
    {
        // These checks run before queueing, so a disposed engine or a token that is already
        // cancelled fails on the caller's thread.
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();

        return _sta.InvokeAsync(() =>
        {
            List<string> failures = [];
            int processed = 0;

            // An empty list returns an empty failure list and never creates a WPS instance.
            foreach (OfficeMultiFormatFile file in files)
            {
                ct.ThrowIfCancellationRequested();
                // This runs before every file so that a process killed by the previous file's
                // timeout is replaced before the next Open.
                EnsureApplicationAlive();

                bool success = ConvertSingleMulti(file, ct);
                if (!success)
                {
                    failures.Add(file.SourcePath);
                }
                else
                {
                    // Only successful files count toward the restart threshold. After 300
                    // successes, the check before the next file rebuilds the process.
                    _convertedSinceRestart++;
                }

                // The count includes failed files, so it reaches files.Count when the loop
                // completes.
                progress?.Report(++processed);
            }

            return (IReadOnlyList<string>)failures;
        });
    }

    /// <summary>
    /// 确保 WPS Application 实例已创建且处于健康状态
    /// 无实例、进程被终止或连续转换达到重建阈值时重新创建实例，重建可释放累积状态防止卡死
    /// </summary>
    private void EnsureApplicationAlive()
    {
        if (_app == null)
        {
            EnsureApplicationCreated();
            return;
        }

        // 根据当前运行情况决定是否需要重建
        if (_guard.IsKilled || _convertedSinceRestart >= RestartAfterFileCount)
        {
            logger.LogWarning("重建 WPS 进程：已连续转换 {Count} 个文件，或被强制终止（IsKilled={Killed}），重建以释放累积状态", _convertedSinceRestart, _guard.IsKilled);
            // The old instance is released before a new one is created, which keeps only one
            // captured process per engine.
            QuitAndReleaseApplication();
            EnsureApplicationCreated();
        }
    }

    /// <summary>
    /// 通过 ProgId 动态创建 WPS Application COM 实例
    /// </summary>
    private void EnsureApplicationCreated()
    {
        if (_app != null)
        {
            return;
        }

        // 通过 ProgID 解析 WPS Application 的 COM 类型信息
        Type comType = Type.GetTypeFromProgID(_progId) ?? throw new InvalidOperationException("无法创建 WPS COM 对象：" + _progId);

        // 捕获本次转换进程的 PID，仅终止由本服务创建的进程，避免误杀用户自己打开的文档
        _guard.CaptureNewProcess(() => _app = Activator.CreateInstance(comType));

        dynamic dynApp = _app ?? throw new InvalidOperationException("WPS COM 实例创建失败：" + _progId);

        // 后台不可见转换 + 禁用宏自动执行 + 暂停屏幕刷新 + 关闭拼写/语法检查 + 关闭弹窗
        dynApp.Visible = false;
        // Alerts are suppressed because a modal prompt in an invisible instance would block until
        // the timeout kill.
        dynApp.DisplayAlerts = 0;
        TrySetAutomationSecurity(dynApp);
        TrySetScreenUpdating(dynApp);
        TryDisableSpellCheck(dynApp);

        // A new instance starts the restart count from zero.
        _convertedSinceRestart = 0;
    }

    /// <summary>
    /// 设置 WPS Application 的自动化安全级别为强制禁用宏（3 = msoAutomationSecurityForceDisable）。<br/>
    /// 后台打开文档时，文档内嵌宏可能弹出 VBA 错误框或安全对话框，不可见模式下这类模态框会使转换卡死。
    /// </summary>
    private void TrySetAutomationSecurity(dynamic dynApp)
    {
        try
        {
            dynApp.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "设置 WPS AutomationSecurity 失败（可忽略）");
        }
    }

    /// <summary>
    /// 关闭 WPS Application 的屏幕刷新，后台转换时可避免 WPS 持续渲染不可见窗口而导致内存压力及假死
    /// </summary>
    private void TrySetScreenUpdating(dynamic dynApp)
    {
        try
        {
            dynApp.ScreenUpdating = false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "设置 WPS ScreenUpdating 失败（可忽略）");
        }
    }

    /// <summary>
    /// 关闭 WPS 的拼写/语法即时检查，拼写检查在后台导出场景中没有任何价值，
    /// 反而会增加自动化对象的处理时间，是长时间运行后进程挂死（无响应且无法被终止）的潜在原因之一
    /// </summary>
    private void TryDisableSpellCheck(dynamic dynApp)
    {
        try
        {
            dynApp.Options.CheckSpellingAsYouType = false;
            dynApp.Options.CheckGrammarAsYouType = false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "设置 WPS 拼写/语法检查关闭失败（可忽略）");
        }
    }

    /// <summary>
    /// 将单个文档转换为多个输出格式：只打开一次，再逐个输出目标格式（如 PDF、HTML）
    /// </summary>
    /// <param name="file">待转换文件，含一个源和多个输出目标</param>
    /// <param name="ct">取消令牌，用于中断转换过程</param>
    /// <returns>是否全部输出成功</returns>
    private bool ConvertSingleMulti(OfficeMultiFormatFile file, CancellationToken ct)
    {
        if (!File.Exists(file.SourcePath))
        {
            logger.LogError("找不到待转换的文档：{SourcePath}", file.SourcePath);
            return false;
        }

        // 清理从网络下载的文档所带的 Zone.Identifier 备用数据流，
        // 该数据流会使文档以受保护视图方式打开、导出时挂住；
        // 该步骤为尽力而为，此时文档尚未打开，不会发生共享冲突。
        MarkOfTheWebCleaner.TryRemove(file.SourcePath, logger);

        dynamic? document = null;
        CancellationTokenSource? timeoutSource = null;
        CancellationTokenRegistration cancellationRegistration = default;
        try
        {
            ct.ThrowIfCancellationRequested();

            // 使用超时与外部取消令牌联合，超时或取消时均可中断转换
            timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Zero or negative timeouts are clamped to 1 second, so an option of 0 gives 1 s
            // rather than an immediate cancel. When no option is set, the default is 20 s.
            timeoutSource.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, file.Options?.SingleFileTimeoutSeconds ?? DefaultSingleFileTimeoutSeconds)));

            // 被取消时强制终止当前 WPS 进程，以中断正在阻塞的 COM 调用；终止后将创建新实例
            // 在独立任务中终止进程，避免在 CancellationTokenSource 回调线程上长时间阻塞
            cancellationRegistration = timeoutSource.Token.Register(() => _ = Task.Run(() => _guard.Kill()));

            // This is non-null here because EnsureApplicationAlive ran on this same STA thread
            // just before.
            dynamic documents = _app!.Documents;

            // 以不可见方式打开文档，所有输出格式共用这一次打开
            document = OpenDocumentInvisible(documents, file.SourcePath);

            ct.ThrowIfCancellationRequested();

            // 逐个输出所有目标格式
            foreach (OfficeOutput output in file.Outputs)
            {
                ct.ThrowIfCancellationRequested();
                // Formats other than PDF and filtered HTML are saved with no extra settings.
                if (output.FileFormat == WdFormatPdf)
                {
                    // WPS PDF 输出采用窄边距、四号字号排版；若接口不支持则保持原格式
                    ApplyPdfLayout(document);
                }
                else if (output.FileFormat == WdFormatFilteredHtml)
                {
                    // WPS 的 HTML 导出依赖图片采样密度选项；若未设置或不支持则图片将按默认 PPI 输出而显得模糊
                    ApplyHtmlWebOptions(document, file.Options?.HtmlPixelsPerInch ?? DefaultHtmlPpi);
                }
                SaveAs(document, output.TargetPath, output.FileFormat);
            }

            document.Close(false); // 不保存更改
            // Clearing the reference stops the finally block from releasing the document a second
            // time.
            ReleaseComObject(document);
            document = null;
            return true;
        }
        catch (OperationCanceledException)
        {
            // 取消应直接向上传播而非被吞掉记录，确保调用方能正确识别为取消
            throw;
        }
        catch (Exception ex)
        {
            // 区分取消导致的异常（强制终止进程后 COM 调用会抛异常）与真实转换失败
            if (ct.IsCancellationRequested)
            {
                // A forced kill makes the blocked COM call throw an ordinary COM error, so when
                // the caller's token is set it is rethrown as a cancellation. A timeout alone
                // leaves the caller's token unset and falls through to the failure path below.
                throw new OperationCanceledException("文档转换已被取消", ct);
            }

            // Only a timeout or a real error gets here. After a timeout kill, the next file's
            // EnsureApplicationAlive sees IsKilled and rebuilds the process, so the batch goes on.
            logger.LogError(ex, "文档转换失败（超时或进程异常）：{SourcePath}", file.SourcePath);
            return false;
        }
        finally
        {
            // The registration is disposed first so this file's timer can no longer kill the
            // process once the file is finished.
            cancellationRegistration.Dispose();
            timeoutSource?.Dispose();

            // Still set only when an exception left the document open. It is closed so the
            // running process lets go of the source file; if the process is already dead, Close
            // throws and the document is only released.
            if (document != null)
            {
                try
                {
                    document.Close(false);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "关闭文档失败（可忽略）");
                }

                ReleaseComObject(document);
            }
        }
    }

    /// <summary>
    /// 将 WPS 文档版面调整为窄边距、四号字号，使导出的 PDF 更紧凑；不支持的接口将静默跳过
    /// </summary>
    private void ApplyPdfLayout(dynamic dynDoc)
    {
        try
        {
            // 页边距
            dynDoc.PageSetup.TopMargin = 36f;
            dynDoc.PageSetup.BottomMargin = 36f;
            dynDoc.PageSetup.LeftMargin = 36f;
            dynDoc.PageSetup.RightMargin = 36f;
            // 正文四号字
            dynDoc.Content.Font.Size = 14f;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "应用 PDF 窄边距/四号排版失败（可忽略，将按原格式生成 PDF）");
        }
    }

    /// <summary>
    /// 为 WPS HTML 导出设置图片采样密度等网页选项；WPS 默认 96 PPI 较低，调高后图片更清晰
    /// </summary>
    private void ApplyHtmlWebOptions(dynamic dynDoc, int pixelsPerInch)
    {
        try
        {
            dynDoc.WebOptions.PixelsPerInch = pixelsPerInch;
            dynDoc.WebOptions.AllowPNG = true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "应用 WPS HTML 图片采样密度选项失败（可忽略，将按默认 PPI 导出 HTML）");
        }
    }

    /// <summary>
    /// 尝试以不可见方式打开文档；不支持 Visible 参数时回退到默认 Open
    /// </summary>
    private object OpenDocumentInvisible(dynamic dynDocuments, string sourcePath)
    {
        try
        {
            return dynDocuments.Open(sourcePath, false, true, Visible: false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Open 带 Visible=false 失败，回退默认 Open：{SourcePath}", sourcePath);
            // A failure of this fallback Open propagates, and the whole file counts as failed.
            return dynDocuments.Open(sourcePath, false, true);
        }
    }

    /// <summary>
    /// 调用 WPS 另存为方法（优先 SaveAs2，回退至 SaveAs）
    /// </summary>
    private void SaveAs(dynamic dynDoc, string targetPath, int fileFormat)
    {
        try
        {
            dynDoc.SaveAs2(targetPath, FileFormat: fileFormat);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SaveAs2 调用失败，尝试回退 SaveAs：{ProgId}", _progId);
            // If SaveAs also throws, the exception reaches ConvertSingleMulti and the file is
            // reported as failed.
            dynDoc.SaveAs(targetPath, FileFormat: fileFormat);
        }
    }

    /// <summary>
    /// 退出 WPS Application 并释放其 COM 对象
    /// </summary>
    private void QuitAndReleaseApplication()
    {
        if (_app == null)
        {
            return;
        }

        try
        {
            // 退出 WPS 进程
            _app.Quit();
        }
        catch (Exception ex)
        {
            // Quit 失败时不阻断后续的 COM 对象释放
            logger.LogWarning(ex, "WPS Quit 失败（可忽略）");
        }

        ReleaseComObject(_app);
        _app = null;
        // The count is reset here too, so a rebuild after a kill starts counting from zero.
        _convertedSinceRestart = 0;
    }

    /// <summary>
    /// 使用 Marshal.FinalReleaseComObject 释放 WPS COM 对象，将引用计数降至零
    /// </summary>
    private void ReleaseComObject(object? comObject)
    {
        if (comObject == null)
        {
            return;
        }

        try
        {
            if (Marshal.IsComObject(comObject))
            {
                // This drops every runtime reference to the object at once, rather than
                // decrementing by one. Any other managed wrapper of the same object becomes
                // unusable afterwards.
                Marshal.FinalReleaseComObject(comObject);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "释放 COM 对象失败（可忽略）：{ComType}", comObject.GetType().FullName);
        }
    }
}
