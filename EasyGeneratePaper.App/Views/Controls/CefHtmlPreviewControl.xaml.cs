/*
 * Shows a local HTML file in an embedded browser and reports when it has finished loading. Setting
 * HtmlPath starts a load and marks a render as pending; the browser's loading-state events are
 * moved onto the UI thread, and the first not-loading event after that mark raises ContentRendered
 * once and clears the mark.
 */
using System.Windows;

namespace EasyGeneratePaper.App.Views.Controls;

/// <summary>
/// HTML 预览控件：用 CefSharp 浏览器加载 HtmlPath 指向的本地 HTML 文件，加载完成后触发 ContentRendered。
/// </summary>
public partial class CefHtmlPreviewControl : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty HtmlPathProperty =
        DependencyProperty.Register(nameof(HtmlPath), typeof(string), typeof(CefHtmlPreviewControl),
            new PropertyMetadata(null, OnHtmlPathChanged));

    /// <summary>
    /// Set before each Load, so only a load this control started raises ContentRendered.
    /// </summary>
    private bool _pendingRender;

    public CefHtmlPreviewControl()
    {
        InitializeComponent();
        Browser.LoadingStateChanged += OnLoadingStateChanged;
    }

    /// <summary>HTML 内容渲染完成后触发。</summary>
    public event EventHandler? ContentRendered;

    public string? HtmlPath
    {
        get => (string?)GetValue(HtmlPathProperty);
        set => SetValue(HtmlPathProperty, value);
    }

    private static void OnHtmlPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CefHtmlPreviewControl self)
        {
            var path = e.NewValue as string;
            // 文件不存在时显示空白页
            self._pendingRender = true;
            self.Browser.Load(!string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? new Uri(path).AbsoluteUri
                : "about:blank");
        }
    }

    private void OnLoadingStateChanged(object? sender, CefSharp.LoadingStateChangedEventArgs e)
    {
        // CefSharp 在非 UI 线程触发该事件，转回 Dispatcher 处理
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => OnLoadingStateChanged(sender, e)));
            return;
        }

        if (e.IsLoading || !_pendingRender)
        {
            return;
        }

        // The mark is cleared before the event is raised, so a handler that sets HtmlPath again
        // keeps its new pending mark.
        _pendingRender = false;
        ContentRendered?.Invoke(this, EventArgs.Empty);
    }
}
