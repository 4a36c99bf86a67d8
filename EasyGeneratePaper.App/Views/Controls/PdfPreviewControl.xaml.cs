/*
 * Shows a PDF file inside an embedded CefSharp browser, or a message panel when there is no file
 * or loading fails. Setting FilePath or changing FitMode calls NavigateAsync. It reads and
 * Base64-encodes the file off the UI thread, stores the result in _pendingPdfBase64, raises
 * _pendingNavigate and loads a local viewer page. When the browser reports that the page has
 * finished loading, OnLoadingStateChanged passes the stored data to a script function together
 * with the fit mode, DPI and width ratio. _pendingNavigate ties each page load to its injection;
 * ReleasePdfView, OnLoadError and the load handler clear it so later load events are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Views.Controls;

/// <summary>
/// PdfPreviewControl.xaml 的交互逻辑
/// </summary>
public partial class PdfPreviewControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Each change starts a new load through OnFilePathChanged; a null, blank or missing path shows
    /// the empty panel instead.
    /// </summary>
    public static readonly DependencyProperty FilePathProperty =
        DependencyProperty.Register(nameof(FilePath), typeof(string), typeof(PdfPreviewControl),
            new PropertyMetadata(null, OnFilePathChanged));

    /// <summary>
    /// Has no change callback in this class, so setting it never triggers a reload.
    /// </summary>
    public static readonly DependencyProperty ShowToolbarProperty =
        DependencyProperty.Register(nameof(ShowToolbar), typeof(bool), typeof(PdfPreviewControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Defaults to FitPage; only FitWidth is sent to the viewer as a distinct mode, and any other
    /// value is sent as FitPage.
    /// </summary>
    public static readonly DependencyProperty FitModeProperty =
        DependencyProperty.Register(nameof(FitMode), typeof(PdfFitMode), typeof(PdfPreviewControl),
            new PropertyMetadata(PdfFitMode.FitPage, OnFitModeChanged));

    /// <summary>
    /// Formatted with invariant culture and passed unchanged to the viewer script at each
    /// injection; it has no change callback, so a new value applies only from the next load.
    /// </summary>
    public static readonly DependencyProperty WidthRatioProperty =
        DependencyProperty.Register(nameof(WidthRatio), typeof(double), typeof(PdfPreviewControl),
            new PropertyMetadata(1.0));

    /// <summary>
    /// Path given to the latest NavigateAsync call, even a null or missing one; used to drop
    /// results of older reads and by the open button.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Set just before the viewer page is loaded and cleared when that load finishes, fails or is
    /// replaced by about:blank; load events act only while it is set.
    /// </summary>
    private bool _pendingNavigate;
    /// <summary>
    /// Base64 data waiting for injection; reset at the start of every navigation and on failure.
    /// </summary>
    private string? _pendingPdfBase64;
    /// <summary>
    /// Set on the first Unloaded so the browser is disposed only once.
    /// </summary>
    private bool _disposed;

    public PdfPreviewControl()
    {
        InitializeComponent();
        // These browser events can arrive off the UI thread; both handlers re-queue themselves on
        // the Dispatcher before touching fields or UI.
        Browser.LoadingStateChanged += OnLoadingStateChanged;
        Browser.LoadError += OnLoadError;
        Unloaded += OnUnloaded;
    }

    public string? FilePath
    {
        get => (string?)GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    public bool ShowToolbar
    {
        get => (bool)GetValue(ShowToolbarProperty);
        set => SetValue(ShowToolbarProperty, value);
    }

    public PdfFitMode FitMode
    {
        get => (PdfFitMode)GetValue(FitModeProperty);
        set => SetValue(FitModeProperty, value);
    }

    public double WidthRatio
    {
        get => (double)GetValue(WidthRatioProperty);
        set => SetValue(WidthRatioProperty, value);
    }

    private static void OnFilePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PdfPreviewControl self)
        {
            // The task is discarded; failures inside NavigateAsync's try block end in the error
            // panel rather than an exception.
            _ = self.NavigateAsync(e.NewValue as string);
        }
    }

    // 适配模式只在注入 PDF 时生效，切换后重新加载当前文件
    private static void OnFitModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Without a current path there is nothing to reload.
        if (d is PdfPreviewControl self && self._currentFilePath != null)
        {
            _ = self.NavigateAsync(self._currentFilePath);
        }
    }

    /// <summary>
    /// 异步读取与 Base64 编码放到后台线程，避免大文件 ReadAllBytes 阻塞 UI；
    /// 等待浏览器控件 Loaded 后加载 PdfViewer.html，页面加载完成后在 LoadingStateChanged 中注入 PDF 数据。
    /// </summary>
    public async Task NavigateAsync(string? filePath)
    {
        // The path and pending state are reset before any await, and the path is checked again
        // after the read, so a slower earlier call cannot inject its data once a newer path has
        // been set.
        _currentFilePath = filePath;
        _pendingNavigate = false;
        _pendingPdfBase64 = null;

        // A file that has vanished is treated like no file: the empty panel is shown, not the
        // error panel.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            ShowEmptyState();
            return;
        }

        try
        {
            // 后台线程读取字节并 Base64 编码
            var base64 = await Task.Run(() =>
            {
                // Base64 turns every 3 bytes into 4 characters, so a 3 MB file becomes a string of
                // about 4 MB held in memory until injection.
                var pdfBytes = File.ReadAllBytes(filePath);
                return Convert.ToBase64String(pdfBytes);
            }).ConfigureAwait(true);

            // A newer call set another path while this file was being read; that call loads its own.
            if (filePath != _currentFilePath) return;

            _pendingPdfBase64 = base64;

            // After the 30-second timeout WaitUntilLoadedAsync returns normally and loading
            // continues anyway.
            if (!Browser.IsLoaded)
            {
                await WaitUntilLoadedAsync();
            }

            Browser.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;

            var viewerHtmlPath = Path.Combine(AppContext.BaseDirectory, "Assets", "pdfjs", "PdfViewer.html");
            var viewerUri = new Uri(viewerHtmlPath).AbsoluteUri;
            // 用时间戳绕过 CEF 在 Navigate 时可能复用的缓存
            var timestamp = DateTime.UtcNow.Ticks;
            var targetUri = $"{viewerUri}?_t={timestamp}";

            // 页面加载完成（LoadingStateChanged 中 IsLoading=false）后再注入 PDF 数据
            _pendingNavigate = true;
            // The flag is raised before Load so the finished notification for this request cannot
            // slip past unhandled.
            Browser.Load(targetUri);
        }
        catch (Exception ex)
        {
            // 显式清掉待加载字节流 fallback，避免下次 Navigate 误命中旧数据
            _pendingNavigate = false;
            _pendingPdfBase64 = null;
            GetLogger()?.LogWarning(ex, "PDF 预览初始化失败，降级为提示面板：{FilePath}", filePath);
            ShowErrorState(ex.Message);
        }
    }

    private void OnLoadingStateChanged(object? sender, CefSharp.LoadingStateChangedEventArgs e)
    {
        // Re-entering on the Dispatcher keeps field reads and UI changes on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => OnLoadingStateChanged(sender, e)));
            return;
        }

        // Skips the loading-started notification and loads not started by NavigateAsync, such as
        // about:blank from ReleasePdfView.
        if (e.IsLoading || !_pendingNavigate)
        {
            return;
        }

        // Cleared first so a repeated finished notification cannot inject the same data twice.
        _pendingNavigate = false;
        if (_pendingPdfBase64 != null)
        {
            InjectPdfData(_pendingPdfBase64);
        }
    }

    private void InjectPdfData(string base64)
    {
        try
        {
            var fitMode = FitMode == PdfFitMode.FitWidth ? "FitWidth" : "FitPage";
            // The device scale is raised to at least 2.0: at 100% or 150% scaling the viewer gets
            // 2, and at 250% it gets 2.5.
            var dpi = Math.Max(VisualTreeHelper.GetDpi(this).DpiScaleX, 2.0);
            // Invariant culture writes 2.5 as "2.5", never "2,5", so the script receives a
            // parseable number.
            var dpiStr = dpi.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var widthRatioStr = WidthRatio.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Base64 output contains only letters, digits, '+', '/' and '=', so it fits inside the
            // single-quoted JavaScript string literal.
            _ = Browser.ExecuteScriptAsync($"window.loadPdfFromBase64('{base64}', '{fitMode}', '{dpiStr}', '{widthRatioStr}');");
        }
        catch (Exception ex)
        {
            GetLogger()?.LogWarning(ex, "注入 PDF 数据失败（可忽略）：{FilePath}", _currentFilePath);
            ShowErrorState(ex.Message);
        }
    }

    private void OnLoadError(object? sender, CefSharp.LoadErrorEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => OnLoadError(sender, e)));
            return;
        }

        // Errors arriving when no viewer load is pending, such as those from about:blank, are
        // ignored.
        if (!_pendingNavigate)
        {
            return;
        }

        // ERR_ABORTED 通常是 Browser.Load 被后续请求覆盖或 about:blank 被打断，可忽略
        if (e.ErrorCode == CefSharp.CefErrorCode.Aborted)
        {
            return;
        }

        // Only a real failure of the pending viewer load reaches this point; the flag is cleared
        // so it is reported once.
        _pendingNavigate = false;
        GetLogger()?.LogWarning("PDF viewer 加载失败（ErrorCode={ErrorCode}，Url={Url}），降级为提示面板", e.ErrorCode, e.FailedUrl);
        ShowErrorState($"ErrorCode={e.ErrorCode}");
    }

    /// <summary>
    /// 异步等待控件变为 Loaded，最多等待 <paramref name="timeoutMilliseconds"/>（默认30秒）。
    /// 调用方在确保浏览器初始化时使用
    /// </summary>
    private async Task WaitUntilLoadedAsync(int timeoutMilliseconds = 30_000)
    {
        if (Browser.IsLoaded)
        {
            return;
        }

        // RunContinuationsAsynchronously keeps the awaiting NavigateAsync from resuming inline
        // inside the Loaded handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        RoutedEventHandler? handler = null;
        handler = (_, _) =>
        {
            // The handler removes itself so it runs once.
            Browser.Loaded -= handler;
            tcs.TrySetResult(true);
        };

        Browser.Loaded += handler;

        // On timeout the handler is detached and the method returns without telling the caller the
        // wait timed out.
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMilliseconds)) != tcs.Task)
        {
            Browser.Loaded -= handler;
        }
    }

    // 空态和错误态都停掉 Browser，让 CEF 释放渲染/滚动占用的资源
    private void ShowEmptyState()
    {
        // Stops the previous viewer before the browser is hidden.
        ReleasePdfView();
        Browser.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Visible;
        EmptyIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.FileDocumentOutline;
        EmptyIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xBD, 0xBD, 0xBD));
        MessageText.Text = "暂无预览文件";
        OpenButton.Visibility = Visibility.Collapsed;
    }

    private void ShowErrorState(string? detail = null)
    {
        ReleasePdfView();
        Browser.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Visible;
        EmptyIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.AlertCircleOutline;
        EmptyIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
        // Appends the detail only when one is given, e.g. "PDF 预览加载失败：ErrorCode=…" from
        // OnLoadError.
        MessageText.Text = string.IsNullOrWhiteSpace(detail)
            ? "PDF 预览加载失败"
            : "PDF 预览加载失败：" + detail;
        // Only the error panel offers the open button; the empty panel hides it.
        OpenButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 导航到 about:blank，让 CefSharp 停掉上一个 viewer 的渲染和滚动。
    /// 只在浏览器已初始化时调用。
    /// </summary>
    private void ReleasePdfView()
    {
        // Before CefSharp has created the underlying browser there is nothing to stop.
        if (!Browser.IsBrowserInitialized)
        {
            return;
        }

        try
        {
            // Clearing the flag makes OnLoadingStateChanged and OnLoadError ignore the events of
            // the about:blank load.
            _pendingNavigate = false;
            Browser.Load("about:blank");
        }
        catch (Exception ex)
        {
            GetLogger()?.LogWarning(ex, "PDF 预览释放导航失败（可忽略）：{FilePath}", _currentFilePath);
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            Browser.Dispose();
        }
        catch (Exception ex)
        {
            GetLogger()?.LogWarning(ex, "释放 CefSharp 浏览器实例失败（可忽略）");
        }
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the latest path is blank or the file no longer exists.
        if (string.IsNullOrWhiteSpace(_currentFilePath) || !File.Exists(_currentFilePath))
        {
            return;
        }

        try
        {
            // "/select," opens Explorer with the file highlighted; the quotes keep a path
            // containing spaces in one argument.
            _ = Process.Start("explorer.exe", $"/select,\"{_currentFilePath}\"");
        }
        catch (Exception ex)
        {
            GetLogger()?.LogWarning(ex, "在资源管理器中打开文件失败：{FilePath}", _currentFilePath);
        }
    }

    private static ILogger? GetLogger()
    {
        try
        {
            // The factory is looked up on each call and not cached; without it the method returns
            // null and every caller skips logging through ?.
            if (Ioc.Default.GetService(typeof(ILoggerFactory)) is ILoggerFactory factory)
            {
                return factory.CreateLogger(nameof(PdfPreviewControl));
            }
        }
        catch
        {
            // Ioc 未初始化或服务未注册时静默
        }

        return null;
    }
}
