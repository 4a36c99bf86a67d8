using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 只通过注册表 App Paths 判断本机是否安装了 Word，并在没有 Word 时通过稳定 ProgID 探测 WPS。
/// 未识别到可用引擎均返回 None，由调用方报错；不走进程遍历或可执行文件名猜测。
/// </summary>
internal static class OfficeEnvironmentDetector
{
    // Office App Paths：64 位（以及某些 32 位 Office 的 WOW6432Node）。
    private static readonly string[] WordAppPathsKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe",
    };

    // WPS 稳定 ProgID：KWPS.Application / WPS.Application（金山 WPS Office 标准自动化对象）。
    private static readonly string[] WpsProgIds = { "KWPS.Application", "WPS.Application" };

    /// <summary>
    /// 判定本机可用的 Office 引擎。优先级：Word（微软 Office）→ WPS 稳定 ProgID → 拒绝。
    /// 不得因为当前进程不叫 WINWORD/wps 就把已识别的引擎判成未知。
    /// </summary>
    public static OfficeEngineKind Detect(ILogger logger)
    {
        // Word is checked first, so a machine with both installed always uses Word and the WINWORD
        // process name.
        if (IsMicrosoftWordInstalled(logger))
        {
            return OfficeEngineKind.Word;
        }

        if (GetWpsProgId(logger) is not null)
        {
            return OfficeEngineKind.Wps;
        }

        return OfficeEngineKind.None;
    }

    /// <summary>返回已登记的 WPS ProgID（无实例化开销），未注册返回 null。</summary>
    public static string? GetWpsProgId(ILogger logger)
    {
        // Order matters: KWPS.Application is preferred over WPS.Application when both are
        // registered.
        foreach (var progId in WpsProgIds)
        {
            if (IsProgIdRegistered(progId, logger))
            {
                return progId;
            }
        }
        return null;
    }

    private static bool IsMicrosoftWordInstalled(ILogger logger)
    {
        foreach (var keyPath in WordAppPathsKeys)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                // An App Paths key counts as installed only when its default value is a non-blank
                // path; an empty key is ignored.
                if (key?.GetValue(null) is string path && !string.IsNullOrWhiteSpace(path))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failure on one registry view is logged, and the other view is still checked
                // before Word is reported as absent.
                logger.LogWarning(ex, "读取注册表 {Key} 失败（可忽略），按未安装 Word 处理", keyPath);
            }
        }
        return false;
    }

    private static bool IsProgIdRegistered(string progId, ILogger logger)
    {
        try
        {
            // 仅做可用性探测（注册表查询），不实例化引擎、不启动目标 COM 类型、不碰本地可执行文件。
            return Type.GetTypeFromProgID(progId) is not null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "探测 ProgID {ProgId} 失败（可忽略），按未注册处理", progId);
            return false;
        }
    }
}
