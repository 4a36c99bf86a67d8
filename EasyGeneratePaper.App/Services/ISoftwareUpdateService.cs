using EasyGeneratePaper.Common;

namespace EasyGeneratePaper.App.Services;

/// <summary>软件更新服务。</summary>
public interface ISoftwareUpdateService
{
    /// <summary>检查有无可用更新。</summary>
    /// <param name="ct">取消令牌。</param>
    /// <returns>更新检查结果。</returns>
    Task<SoftwareUpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>下载并解压更新包。</summary>
    /// <param name="downloadUrl">下载地址。</param>
    /// <param name="version">版本号。</param>
    /// <param name="progress">进度（0~1）。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>临时解压目录路径。</returns>
    Task<string> DownloadAndExtractAsync(string downloadUrl, string version, IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>启动独立升级工具进行文件替换。</summary>
    /// <param name="contentRootDir">当前应用主目录。</param>
    void LaunchUpdater(string contentRootDir);
}
