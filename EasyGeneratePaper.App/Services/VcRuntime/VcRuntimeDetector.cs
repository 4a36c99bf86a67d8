using Microsoft.Win32;
using Serilog;

namespace EasyGeneratePaper.App.Services.VcRuntime;

/// <summary>
/// 探测 Microsoft Visual C++ 2015-2022 Redistributable (x64) 是否已注册。
/// 注册表位置：HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64\Installed = DWORD 1。
/// 全部走 .NET 注册表 API。
/// </summary>
public static class VcRuntimeDetector
{
    private const string RuntimeKeyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    private const string InstalledValueName = "Installed";

    /// <summary>
    /// 判断当前机器是否已安装 x64 运行库。注册表读取异常一律返回 false（保守策略：怀疑即缺失）。
    /// </summary>
    public static bool IsX64RuntimeInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RuntimeKeyPath);
            // Only an int value of exactly 1 counts. A missing key, a missing value, another type
            // or another number all mean not installed.
            return key?.GetValue(InstalledValueName) is int installed && installed == 1;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取 VC++ x64 运行库注册表 {Key} 失败，按未安装处理", RuntimeKeyPath);
            return false;
        }
    }
}
