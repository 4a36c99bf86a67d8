/*
 * Resolves ISqlSugarClient once at startup, so its construction and any setup it does run then
 * rather than on first use.
 */
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace EasyGeneratePaper.Services.Extensions;

public static class ServiceProviderExtensions
{
    /// <summary>
    /// 确保数据库结构已初始化。
    /// 应在应用启动时调用此方法。
    /// </summary>
    public static void EnsureDatabaseInitialized(this IServiceProvider serviceProvider)
    {
        // 从 DI 容器解析 SqlSugarClient，触发其初始化
        serviceProvider.GetRequiredService<ISqlSugarClient>();
    }
}
