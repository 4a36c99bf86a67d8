/*
 * Checks a backend parameter list for a newer version, downloads the update zip, unpacks it and
 * hands off to a separate updater process. CheckForUpdateAsync yields a download URL only when the
 * remote version parses as higher. DownloadAndExtractAsync turns that URL into a content-root
 * folder under Temp/Update. LaunchUpdater writes that folder, the install directory, the running
 * exe path and the process id to a manifest there and starts the updater. Each step consumes the
 * previous step's output, and both later steps share the update directory through
 * GetUpdateDirectory.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using EasyGeneratePaper.Common;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 软件自动更新服务。
/// 后端约定：
/// 1. 取版本：GET <see cref="RemoteServiceConfig.GetSoftwareBaseInfoUrl"/>，参数 AppSoftwareVersion / AppUpdateFileDownLoadUrl；
/// 2. 下载地址若为相对路径，拼 <see cref="RemoteServiceConfig.ServerBaseUrl"/>；
/// 3. 下载更新包 zip，解压到 <AppContext.BaseDirectory>/Temp/Update/extract；
/// 4. 把安装目录与待解压内容根目录交给独立更新器进程（EasyGeneratePaper.Updater.exe）完成替换。
/// </summary>
public sealed class SoftwareUpdateService : ISoftwareUpdateService
{
    private const string VersionParamName = "AppSoftwareVersion";
    private const string DownloadUrlParamName = "AppUpdateFileDownLoadUrl";
    private const string UpdateInfoParamName = "UpdateInfo";
    private const string QQGroupParamName = "QQGroup";
    private const string AppUserGuideUrlParamName = "AppUserGuideUrl";
    /// <summary>
    /// Used as the ReadAsync buffer length, so progress is reported once per chunk of at most this
    /// many bytes.
    /// </summary>
    private const int DownloadBufferSize = 81920;// 80 KB 流式复制缓冲

    /// <summary>
    /// Web defaults match JSON property names case-insensitively, so backend fields bind to
    /// ApiResponse and SysParameterStore whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly ILogger<SoftwareUpdateService> _logger;

    public SoftwareUpdateService(HttpClient httpClient, ILogger<SoftwareUpdateService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<SoftwareUpdateInfo> CheckForUpdateAsync(CancellationToken ct = default)
    {
        // GetFromJsonAsync throws on a non-success status or a network failure, so errors reach
        // the caller; a null body or null Data leaves every parameter null, which makes hasUpdate
        // false.
        var response = await _httpClient
            .GetFromJsonAsync<ApiResponse<List<SysParameterStore>>>(RemoteServiceConfig.GetSoftwareBaseInfoUrl, JsonOptions, ct)
            .ConfigureAwait(false);
        var parameters = response?.Data;

        var latest = FindParameterValue(parameters, VersionParamName);
        var rawDownloadUrl = FindParameterValue(parameters, DownloadUrlParamName);
        var updateInfo = FindParameterValue(parameters, UpdateInfoParamName);
        var qqGroup = FindParameterValue(parameters, QQGroupParamName);
        var userGuideUrl = FindParameterValue(parameters, AppUserGuideUrlParamName);
        var current = SoftwareVersionInfo.Current;

        // Example: latest "2.1.0" against current "2.0.9" gives true; an unparsable latest such as
        // "v2.1" gives false, and the download URL below stays empty.
        var hasUpdate = IsNewerVersion(latest, current);
        _logger.LogInformation("自动更新检查完成：本地版本 {Current}，后台版本 {Latest}，是否有新版本 {HasUpdate}", current, latest, hasUpdate);

        // 无新版本时下载地址返回空串
        return new SoftwareUpdateInfo
        {
            HasUpdate = hasUpdate,
            CurrentVersion = current,
            LatestVersion = latest ?? string.Empty,
            DownloadUrl = hasUpdate ? NormalizeDownloadUrl(rawDownloadUrl) : string.Empty,
            UpdateInfo = updateInfo ?? string.Empty,
            QQGroup = qqGroup ?? string.Empty,
            AppUserGuideUrl = userGuideUrl ?? string.Empty
        };
    }

    public async Task<string> DownloadAndExtractAsync(string downloadUrl, string version, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var updateDir = GetUpdateDirectory();
        Directory.CreateDirectory(updateDir);

        // File.Create in DownloadAsync overwrites an earlier zip for the same version.
        var zipPath = Path.Combine(updateDir, $"Update_{version}.zip");
        _logger.LogInformation("开始下载软件更新包，版本 {Version}", version);
        await DownloadAsync(downloadUrl, zipPath, progress, ct).ConfigureAwait(false);
        _logger.LogInformation("软件更新包下载完成，版本 {Version}", version);

        var extractDir = Path.Combine(updateDir, "extract");
        // The previous extraction is removed because ExtractToDirectory without overwrite throws
        // when a target file already exists; leftovers would also mix into the new content root.
        if (Directory.Exists(extractDir))
        {
            Directory.Delete(extractDir, recursive: true);
        }
        Directory.CreateDirectory(extractDir);

        // 压缩包内文件名按代码页 936（GBK）解码，避免乱码
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir, System.Text.Encoding.GetEncoding(936));

        var contentRoot = LocateContentRoot(extractDir);
        _logger.LogInformation("软件更新包解压完成，内容根目录 {ContentRoot}", contentRoot);
        return contentRoot;
    }

    public void LaunchUpdater(string contentRootDir)
    {
        var installDir = AppContext.BaseDirectory;
        var updateDir = GetUpdateDirectory();
        var manifestPath = Path.Combine(updateDir, "update.manifest");
        // ProcessPath can be null, so the exe name in the install directory is the fallback.
        var mainExe = Environment.ProcessPath ?? Path.Combine(installDir, "EasyGeneratePaper.App.exe");

        // The updater receives only the manifest path, so these four values, one per line and in
        // this order, are all it is handed.
        var lines = new[]
        {
            contentRootDir,
            installDir,
            mainExe,
            Environment.ProcessId.ToString()
        };
        // UTF8Encoding(false) writes no byte-order mark, so the first path has no leading BOM
        // character.
        File.WriteAllLines(manifestPath, lines, new System.Text.UTF8Encoding(false));

        var updaterExe = Path.Combine(installDir, "EasyGeneratePaper.Updater.exe");
        var psi = new ProcessStartInfo
        {
            FileName = updaterExe,
            Arguments = $"--manifest \"{manifestPath}\"",
            WorkingDirectory = installDir,
            UseShellExecute = false
        };
        // The updater is not awaited; this method returns at once and leaves shutting down the
        // current process to the caller.
        Process.Start(psi);
        _logger.LogInformation("已启动独立更新器进程 {UpdaterExe}", updaterExe);
    }

    /// <summary>
    /// 在参数列表中按名称（区分大小写）查找参数值并去除首尾空白。
    /// </summary>
    internal static string? FindParameterValue(IEnumerable<SysParameterStore>? list, string name)
    {
        if (list is null)
        {
            return null;
        }

        // Only the first entry with the exact name counts; a whitespace-only value is treated as
        // absent, and callers turn null into an empty string.
        var value = list.FirstOrDefault(p => string.Equals(p.ParameterName, name, StringComparison.Ordinal))?.ParameterValue;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// 比较后台版本是否高于本地版本；任一版本无法解析时视为无更新。
    /// </summary>
    internal static bool IsNewerVersion(string? latest, string current)
    {
        // Version compares component by component, and a missing component ranks below zero, so
        // "1.2" counts as older than "1.2.0".
        return !string.IsNullOrWhiteSpace(latest)
            && Version.TryParse(latest, out var latestVersion)
            && Version.TryParse(current, out var currentVersion)
            && latestVersion > currentVersion;
    }

    /// <summary>
    /// 若下载地址以 http:// 或 https:// 开头则原样返回；否则视为相对路径，拼接服务器地址前缀。
    /// </summary>
    internal static string NormalizeDownloadUrl(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return string.Empty;
        }

        var url = rawUrl.Trim();
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        // Example: a base ending in '/' and a raw value of "/files/a.zip" are joined with exactly
        // one slash between them.
        return RemoteServiceConfig.ServerBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }

    private static string GetUpdateDirectory() => Path.Combine(AppContext.BaseDirectory, "Temp", "Update");

    /// <summary>
    /// 流式下载文件，按已读字节报告进度。
    /// </summary>
    private async Task DownloadAsync(string downloadUrl, string zipPath, IProgress<double>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of being buffered in memory.
        using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // -1 stands for an absent Content-Length; in that case, or when the length is zero, no
        // progress is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var destination = File.Create(zipPath);

        var buffer = new byte[DownloadBufferSize];
        long readTotal = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            readTotal += read;
            if (totalBytes > 0)
            {
                // Progress is a fraction of the total, e.g. 40960 bytes read out of 81920 reports
                // 0.5.
                progress?.Report((double)readTotal / totalBytes);
            }
        }
    }

    /// <summary>
    /// 兼容 zip 直接打在根目录与多一层包裹目录两种情况，推断正确的内容根目录。
    /// </summary>
    internal static string LocateContentRoot(string extractDir)
    {
        var subDirs = Directory.GetDirectories(extractDir);
        var files = Directory.GetFiles(extractDir);
        // Example: an extract folder holding only "App/" returns that subfolder; one that also has
        // a top-level file, or two folders, returns the extract folder itself.
        return subDirs.Length == 1 && files.Length == 0 ? subDirs[0] : extractDir;
    }
}
