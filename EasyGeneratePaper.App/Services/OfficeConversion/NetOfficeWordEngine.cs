/*
 * Converts Word documents to one or more output formats through one automated Word application
 * held in _app. Both public entry points end in ConvertFilesToFormatsAsync, which runs the whole
 * batch as a single delegate on the _sta executor. For each file, EnsureApplicationAlive makes
 * sure _app exists and is not due for recreation, and then ConvertSingleMulti opens the document
 * once and saves it to each output in turn. A per-file timer calls _guard.Kill; the blocked Word
 * call that then fails is reported as a failed source path, or rethrown as cancellation when the
 * caller cancelled. _convertedSinceRestart and _guard.IsKilled decide when the application is quit
 * and rebuilt, and DisposeAsync tears it down on the same executor.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using NetOffice.OfficeApi.Enums;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using NetApplication = NetOffice.WordApi.Application;
using Task = System.Threading.Tasks.Task;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 基于 NetOffice 的 Office Word 转换引擎。全链路在单 STA 线程上串行执行，避免 Apartment 跨线程约束；
/// 崩溃/无响应通过 <see cref="OfficeProcessGuard"/> 强制兜底。检测由 <see cref="OfficeEnvironmentDetector"/>
/// 通过注册表 App Paths 完成，未识别时报错，不走进程扫描兜底也不静默切换 Office/WPS。
/// </summary>
internal sealed class NetOfficeWordEngine : IOfficeConversionEngine
{
    /// <summary>
    /// Compared against OfficeOutput.FileFormat: 17 adds the PDF layout step and 10 adds the HTML
    /// image options step before SaveAs2, and any other value goes straight to SaveAs2.
    /// </summary>
    private const int WdFormatPdf = 17;
    private const int WdFormatFilteredHtml = 10;
    // 每转换这么多个文件就自动重建一次 Word 进程，防止 Word 内部状态累积
    private const int RestartAfterFileCount = 300;
    // 单文件转换超时的兜底默认值；调用方可通过 OfficeConvertOptions.SingleFileTimeoutSeconds 覆盖
    private const int DefaultSingleFileTimeoutSeconds = 20;
    // HTML 导出图片采样密度的兜底默认值；调用方可通过 OfficeConvertOptions.HtmlPixelsPerInch 覆盖
    private const int DefaultHtmlPpi = 300;

    private readonly string _processName;
    private readonly ILogger _logger;
    private readonly StaThreadExecutor _sta;
    private readonly OfficeProcessGuard _guard;

    // 会在调用线程与 STA 线程之间读取，需要 volatile 让其他线程立刻看到最新值
    private volatile bool _disposed;
    /// <summary>
    /// The constructor does not create this; the first EnsureApplicationAlive call, made inside the
    /// executor delegate, does.
    /// </summary>
    private NetApplication? _app;
    /// <summary>
    /// Counts only successful files since the last creation, and is reset both on creation and in
    /// QuitAndDisposeApplication.
    /// </summary>
    private int _convertedSinceRestart;

    public NetOfficeWordEngine(string processName, ILogger logger)
    {
        _processName = processName;
        _logger = logger;
        _sta = new StaThreadExecutor("NetOfficeWordEngine-STA");
        _guard = new OfficeProcessGuard(processName, logger);
    }

    public Task<IReadOnlyList<string>> ConvertFilesAsync(
        IReadOnlyList<OfficeFileItem> files,
        int fileFormat,
        CancellationToken ct,
        IProgress<int>? progress = null)
    {
        // 向后兼容的旧入口：委托到多格式路径，语义与重构前一致（失败的源文件路径列表）
        var multiFormatFiles = files
            .Select(f => new OfficeMultiFormatFile(
                f.SourcePath,
                new[] { new OfficeOutput(f.TargetPath, fileFormat) },
                f.Options))
            .ToList();
        // The result holds the SourcePath of every failed item and is empty when all succeed.
        return ConvertFilesToFormatsAsync(multiFormatFiles, ct, progress);
    }

    public Task<IReadOnlyList<string>> ConvertFilesToFormatsAsync(
        IReadOnlyList<OfficeMultiFormatFile> files,
        CancellationToken ct,
        IProgress<int>? progress = null)
    {
        // The method is not async, so a disposed engine or an already-cancelled token throws
        // synchronously to the caller instead of through the returned task.
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();

        // Files run one after another inside one delegate, so every use of _app in this batch
        // happens on the executor's thread.
        return _sta.InvokeAsync<IReadOnlyList<string>>(() =>
        {
            var failed = new List<string>();
            var done = 0;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before every file so that a process killed by the previous file's
                // timeout, or the reached file-count limit, gets a fresh application before the
                // next Open.
                EnsureApplicationAlive();

                // A false result records the path and leaves the restart counter unchanged; an
                // OperationCanceledException ends the loop, and the remaining files are neither
                // converted nor listed.
                var ok = ConvertSingleMulti(file, ct);
                if (!ok) failed.Add(file.SourcePath);
                else _convertedSinceRestart++;

                // Reported after every file whether it succeeded or failed, so with 5 files and
                // one failure the last value reported is still 5.
                progress?.Report(++done);
            }
            return failed;
        });
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before teardown, so any later ConvertFilesToFormatsAsync call fails its ThrowIf
        // check.
        _disposed = true;
        try
        {
            if (_guard.IsKilled)
            {
                // 进程已被强制终止：底层 COM 已被破坏，绝不再碰 _app
                _app = null;
                return;
            }
            // Quit runs on the executor that created _app; the finally block disposes the executor
            // on every path, including the killed-process return.
            await _sta.InvokeActionAsync(QuitAndDisposeApplication).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "销毁 NetOffice Word 引擎时出现异常（可忽略）");
        }
        finally
        {
            _sta.Dispose();
        }
    }

    private void EnsureApplicationAlive()
    {
        if (_app is null)
        {
            EnsureApplicationCreated();
            return;
        }
        // 防御式重建：WINWORD 进程已被强制终止（_guard.IsKilled），或单 Application 实例转换过多文件后
        // Word 内部状态可能累积退化（_convertedSinceRestart 达到阈值）时，自动重建一次以使用户无感。
        if (_guard.IsKilled || _convertedSinceRestart >= RestartAfterFileCount)
        {
            _logger.LogWarning(
                "重建 Word 进程：已连续转换 {Count} 个文件，或被强制终止（IsKilled={Killed}），重建以释放累积状态",
                _convertedSinceRestart, _guard.IsKilled);
            QuitAndDisposeApplication();
            EnsureApplicationCreated();
        }
    }

    private void EnsureApplicationCreated()
    {
        if (_app is not null) return;

        // The application is constructed inside CaptureNewProcess, and _app is read back and
        // null-checked afterwards.
        _guard.CaptureNewProcess(() => _app = new NetApplication());
        var app = _app ?? throw new InvalidOperationException("Word 应用实例创建失败");
        // 显式隐藏界面并压制弹窗/宏/拼写与语法检查
        app.Visible = false;
        app.DisplayAlerts = WdAlertLevel.wdAlertsNone;
        app.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
        app.ScreenUpdating = false;
        app.Options.CheckSpellingAsYouType = false;
        app.Options.CheckGrammarAsYouType = false;
        // Resetting here also covers the first creation, when QuitAndDisposeApplication was never
        // called.
        _convertedSinceRestart = 0;
    }

    private bool ConvertSingleMulti(OfficeMultiFormatFile file, CancellationToken ct)
    {
        // A missing file fails without touching Word and before any timeout is armed.
        if (!File.Exists(file.SourcePath))
        {
            _logger.LogError("找不到待转换的文档：{SourcePath}", file.SourcePath);
            return false;
        }

        // 移除 Windows Mark of the Web（Zone.Identifier ADS），避免带 MOTW 的文档在打开时卡住转换。
        MarkOfTheWebCleaner.TryRemove(file.SourcePath, _logger);

        Document? doc = null;
        CancellationTokenSource? linkedCts = null;
        CancellationTokenRegistration ctReg = default;
        try
        {
            ct.ThrowIfCancellationRequested();

            // 单文件超时：用链接的 CTS 在到点时强杀 Word，使阻塞中的 Open/SaveAs 远程调用以异常返回，
            // catch 块据此区分「主动取消」与「真失败」。
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With Options null the limit is 20 s, and a value of 0 or less becomes 1 s; the one
            // timer covers the Open and every SaveAs2 for this file.
            linkedCts.CancelAfter(TimeSpan.FromSeconds(
                Math.Max(1, file.Options?.SingleFileTimeoutSeconds ?? DefaultSingleFileTimeoutSeconds)));
            // The linked token fires on the timeout or on the caller's cancellation. Either way
            // Kill is handed to the thread pool, while the executor thread may still be blocked
            // inside Word.
            ctReg = linkedCts.Token.Register(() =>
                Task.Run(() => // 不在取消回调线程上同步 Kill
                {
                    _guard.Kill();
                }));

            doc = OpenDocument(file.SourcePath);
            ct.ThrowIfCancellationRequested();
            // 同一个已打开的 doc 依次另存为各输出格式（无需重新打开）
            foreach (var output in file.Outputs)
            {
                ct.ThrowIfCancellationRequested();
                if (output.FileFormat == WdFormatPdf)
                {
                    // The layout changes the open document, so any output saved after the PDF,
                    // such as HTML, also gets the 36-point margins and 14-point font.
                    ApplyPdfLayout(doc); // 仅 PDF：窄边距 + 四号字
                }
                else if (output.FileFormat == WdFormatFilteredHtml)
                {
                    ApplyHtmlWebOptions(doc, file.Options?.HtmlPixelsPerInch ?? DefaultHtmlPpi);
                }
                doc.SaveAs2(output.TargetPath, (WdSaveFormat)output.FileFormat);
            }
            // Closed without saving, so the layout changes never reach the source. Clearing doc
            // stops the finally block from closing it a second time.
            doc.Close(false);
            doc.Dispose();
            doc = null;
            return true;
        }
        catch (OperationCanceledException)
        {
            throw; // 取消向上传播
        }
        catch (Exception ex)
        {
            // 用户取消后 Kill 强制终止导致的远程调用失败：按主动取消处理，向上抛
            // OperationCanceledException 让调用方识别「用户中断」
            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException("文档转换已被取消", ct);
            }
            _logger.LogError(ex, "文档转换失败（超时或进程异常）：{SourcePath}", file.SourcePath);
            return false;
        }
        finally
        {
            // Both are released on every outcome, so this file's timer cannot fire Kill while the
            // next file is being converted.
            ctReg.Dispose();
            linkedCts?.Dispose();
            // Non-null here only when the document opened but a save, a layout call or a
            // cancellation check threw.
            if (doc is not null) TryCloseAndDispose(doc);
        }
    }

    private Document OpenDocument(string sourcePath)
    {
        // 先常规打开；失败（疑似损坏）时回退到 OpenAndRepair 修复模式再打开一次。
        try
        {
            return OpenCore(sourcePath, openAndRepair: false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "文档正常打开失败（疑似损坏），改用 OpenAndRepair 修复模式重试：{SourcePath}", sourcePath);
            return OpenCore(sourcePath, openAndRepair: true);
        }
    }

    private Document OpenCore(string sourcePath, bool openAndRepair)
    {
        // 只读、不加入最近文件、不可见打开；修复模式额外传入 OpenAndRepair = true
        return openAndRepair
            ? _app!.Documents.Open(sourcePath, false, true, false, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, true)
            : _app!.Documents.Open(sourcePath, false, true, false, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false);
    }

    private void ApplyPdfLayout(Document doc)
    {
        // 另存为 PDF 前套用「窄边距（36 磅）+ 四号字（14 磅）」；失败时按原格式继续生成 PDF。
        try
        {
            // 36 points is half an inch per side, at 72 points per inch.
            doc.PageSetup.TopMargin = 36f;
            doc.PageSetup.BottomMargin = 36f;
            doc.PageSetup.LeftMargin = 36f;
            doc.PageSetup.RightMargin = 36f;
            doc.Content.Font.Size = 14f;
        }
        catch (Exception ex)
        {
            // Settings applied before the failing one stay in place, for example the margins
            // without the font size.
            _logger.LogWarning(ex, "应用 PDF 窄边距/四号排版失败（可忽略，将按原格式生成 PDF）");
        }
    }

    private void ApplyHtmlWebOptions(Document doc, int pixelsPerInch)
    {
        // 调整另存为 HTML 时的图片参数：
        // PixelsPerInch 栅格采样密度（越高越清晰但产物越大）；
        // AllowPNG 允许以 PNG 格式输出图片
        try
        {
            // The value is passed to Word without any range check.
            doc.WebOptions.PixelsPerInch = pixelsPerInch;
            doc.WebOptions.AllowPNG = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "应用 HTML 图片采样密度选项失败（可忽略，将按默认 PPI 导出 HTML）");
        }
    }

    private void QuitAndDisposeApplication()
    {
        if (_app is null) return;
        try
        {
            // Quit and Dispose are tried separately, so a failing Quit still leads to Dispose, and
            // _app is cleared either way so the next creation builds a new instance.
            _app.Quit();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Word Quit 失败（可忽略，Dispose 仍会释放 COM 引用）");
        }
        try
        {
            _app.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Word Application Dispose 失败（可忽略）");
        }
        _app = null;
        _convertedSinceRestart = 0;
    }

    private void TryCloseAndDispose(Document doc)
    {
        try
        {
            // The IsDisposed check skips Close on a proxy that is already released, and Dispose is
            // still attempted afterwards.
            if (!doc.IsDisposed) doc.Close(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "关闭文档失败（可忽略）");
        }
        try
        {
            doc.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "释放文档对象失败（可忽略）");
        }
    }
}
