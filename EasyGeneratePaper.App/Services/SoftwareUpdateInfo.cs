/*
 * Immutable result of an update check, carrying versions, a download link, release notes and
 * support links; every string member defaults to empty rather than null.
 */
namespace EasyGeneratePaper.App.Services;

public sealed record SoftwareUpdateInfo
{
    public bool HasUpdate { get; init; }

    public string CurrentVersion { get; init; } = string.Empty;

    public string LatestVersion { get; init; } = string.Empty;

    public string DownloadUrl { get; init; } = string.Empty;

    public string UpdateInfo { get; init; } = string.Empty;

    public string QQGroup { get; init; } = string.Empty;

    public string AppUserGuideUrl { get; init; } = string.Empty;
}
