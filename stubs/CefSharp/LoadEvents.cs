// Stand-in for CefSharp's load event types: LoadingStateChangedEventArgs, LoadErrorEventArgs and
// CefErrorCode, with the members that the App reads.
namespace CefSharp;

public enum CefErrorCode
{
    /// <summary>The load was cut short, e.g. by a newer load.</summary>
    Aborted
}

public class LoadingStateChangedEventArgs(bool isLoading) : EventArgs
{
    public bool IsLoading { get; } = isLoading;
}

public class LoadErrorEventArgs(CefErrorCode errorCode, string failedUrl) : EventArgs
{
    public CefErrorCode ErrorCode { get; } = errorCode;

    public string FailedUrl { get; } = failedUrl;
}
