using System.Reflection;

namespace EasyGeneratePaper.Common;

/// <summary>
/// 软件版本：取启动程序集的版本号（如 "1.0.0.0"），可由 <see cref="Version"/> 解析。
/// </summary>
public static class SoftwareVersionInfo
{
    public static string Current { get; } = (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0)).ToString();
}
