namespace EasyGeneratePaper.App.Services.VcRuntime;

/// <summary>安装 VC++ Runtime 的结果。</summary>
public enum VcRuntimeInstallResult
{
    /// <summary>
    /// CancelledByUser is kept apart from Failed so a declined install can be told from an error.
    /// </summary>
    Success,
    CancelledByUser,
    Failed,
}
