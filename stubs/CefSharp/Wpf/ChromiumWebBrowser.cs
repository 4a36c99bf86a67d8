// Stand-in for CefSharp.Wpf.ChromiumWebBrowser. Chromium is not rebuilt: the page is shown by WPF's
// own System.Windows.Controls.WebBrowser, whose navigation raises LoadingStateChanged and whose
// InvokeScript runs ExecuteScriptAsync's script.
using System.Windows.Controls;

namespace CefSharp.Wpf;

public class ChromiumWebBrowser : ContentControl, IDisposable
{
    private readonly WebBrowser _webBrowser = new();
    private bool _disposed;

    public ChromiumWebBrowser()
    {
        Content = _webBrowser;
        _webBrowser.Navigating += (_, _) => LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
        _webBrowser.LoadCompleted += (_, _) => LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
    }

    /// <summary>Raised with IsLoading true when a navigation starts and false when its page has loaded.</summary>
    public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged;

    /// <summary>
    /// Never raised: WPF's WebBrowser reports no failed loads (it shows its own error page and then
    /// completes); a load that cannot start throws from <see cref="Load"/>.
    /// </summary>
    public event EventHandler<LoadErrorEventArgs>? LoadError
    {
        add { }
        remove { }
    }

    /// <summary>True once the inner browser is in a window and until the control is disposed.</summary>
    public bool IsBrowserInitialized => !_disposed && _webBrowser.IsLoaded;

    public void Load(string url) => _webBrowser.Navigate(url);

    /// <summary>Runs <paramref name="script"/> in the current page; the task is complete when it has run.</summary>
    public Task ExecuteScriptAsync(string script)
    {
        _webBrowser.InvokeScript("eval", script);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _webBrowser.Dispose();
    }
}
