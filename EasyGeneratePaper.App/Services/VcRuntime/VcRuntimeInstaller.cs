/*
 * Runs the bundled VC++ x64 redistributable from the Files folder, elevated and silent, and waits
 * up to a fixed timeout. It turns the outcome into a VcRuntimeInstallResult plus a message for the
 * user. A missing installer, a null process, a timeout, an unmapped exit code or any other
 * exception gives Failed; only a declined elevation prompt gives CancelledByUser.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Serilog;

namespace EasyGeneratePaper.App.Services.VcRuntime;

/// <summary>
/// VC++ x64 运行库静默安装服务。
/// 安装包位于程序目录下 Files/VC_redist.x64.exe；
/// 静默参数 "/install /quiet /norestart"，安装后不重启系统。
/// 本方法是同步阻塞调用。
/// </summary>
public static class VcRuntimeInstaller
{
    private const string InstallerFileName = "VC_redist.x64.exe";
    private const string InstallArguments = "/install /quiet /norestart";
    /// <summary>
    /// Converted to 300000 milliseconds for WaitForExit.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// 拼出安装包绝对路径（程序目录/Files/...）。
    /// </summary>
    public static string GetInstallerPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Files", InstallerFileName);
    }

    /// <summary>
    /// 同步阻塞安装；调用方据返回值分流后续动作：(Success, detail) / (Failed, detail) / (CancelledByUser, detail)。
    /// </summary>
    public static VcRuntimeInstallResult Install(out string detail)
    {
        var installerPath = GetInstallerPath();
        // Checking first gives a clear missing-file message instead of a generic start exception.
        if (!File.Exists(installerPath))
        {
            detail = $"未找到 VC++ 运行库安装包：{installerPath}";
            Log.Error("VC++ 运行库安装包缺失：{InstallerPath}", installerPath);
            return VcRuntimeInstallResult.Failed;
        }

        try
        {
            // Verb="runas" 以管理员权限运行安装程序（可能弹出 UAC 确认）。
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = InstallArguments,
                UseShellExecute = true,
                Verb = "runas",
            });

            // Process.Start can return null when no new process is started, so this branch reports
            // failure instead of using the reference.
            if (proc is null)
            {
                detail = "无法启动 VC++ 运行库安装程序。";
                Log.Error("启动 VC++ 运行库安装程序失败（Process.Start 返回 null）");
                return VcRuntimeInstallResult.Failed;
            }

            // The calling thread blocks here for up to five minutes.
            if (!proc.WaitForExit((int)InstallTimeout.TotalMilliseconds))
            {
                // InstallTimeout 内仍未结束：强制结束进程树后返回失败
                try
                {
                    // Killing the whole tree also ends child processes of the installer; if the
                    // kill fails, this is only logged and the result is still Failed.
                    proc.Kill(entireProcessTree: true);
                }
                catch (Exception killEx)
                {
                    Log.Warning(killEx, "强杀超时的 VC++ 运行库安装进程失败（可能残留，将由用户重启清理）");
                }

                detail = "VC++ 运行库安装超时（超过 5 分钟），请手动安装或重启后重试。";
                Log.Error("VC++ x64 运行库静默安装超时（超过 {Timeout}）", InstallTimeout);
                return VcRuntimeInstallResult.Failed;
            }

            // ExitCode is read only after WaitForExit returned true, when the process has ended.
            var result = MapExitCode(proc.ExitCode);
            if (result == VcRuntimeInstallResult.Success)
            {
                detail = "安装成功。";
                Log.Information("VC++ x64 运行库静默安装成功（退出码 {ExitCode}）", proc.ExitCode);
            }
            else
            {
                detail = $"安装失败（退出码 {proc.ExitCode}），请手动安装或联系技术支持。";
                Log.Error("VC++ x64 运行库静默安装失败（退出码 {ExitCode}）", proc.ExitCode);
            }

            return result;
        }
        catch (Win32Exception wx) when (wx.NativeErrorCode == 1223 /* ERROR_CANCELLED */)
        {
            // 用户在 UAC 弹窗点了「否」
            detail = "您取消了 VC++ 运行库安装授权，软件无法运行。";
            // Only this filtered catch yields CancelledByUser; any other Win32Exception falls to
            // the general catch below as Failed.
            Log.Error(wx, "用户取消了 VC++ 运行库安装（UAC 拒绝）");
            return VcRuntimeInstallResult.CancelledByUser;
        }
        catch (Exception ex)
        {
            // This catch means Install never throws, and detail is assigned on every path.
            detail = $"VC++ 运行库安装异常：{ex.Message}";
            Log.Error(ex, "VC++ x64 运行库静默安装异常");
            return VcRuntimeInstallResult.Failed;
        }
    }

    /// <summary>
    /// 把安装程序退出码映射为结构化类型，调用方按类型分流。
    /// 0=成功；3010=成功但需重启；1638=同版本已安装（视为成功，避免重复装）；其他为失败。
    /// </summary>
    public static VcRuntimeInstallResult MapExitCode(int exitCode)
    {
        // Example: 3010 maps to Success even though a restart is pending, and any unlisted code,
        // such as 1, maps to Failed.
        return exitCode switch
        {
            0 => VcRuntimeInstallResult.Success,
            3010 => VcRuntimeInstallResult.Success,// 需重启才完全生效，功能性已可用
            1638 => VcRuntimeInstallResult.Success,// 同版本 runtime 已存在，无需再装
            _ => VcRuntimeInstallResult.Failed,
        };
    }
}
