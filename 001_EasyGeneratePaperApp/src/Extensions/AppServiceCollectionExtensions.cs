using EasyGeneratePaper.App.Services.OfficeConversion;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.App.Extensions;

/// <summary>
/// App 的服务注册：程序启动与测试经同一方法构建同一对象图。
/// </summary>
public static class AppServiceCollectionExtensions
{
    /// <param name="services">服务集合</param>
    /// <param name="baseDirectory">程序目录，数据库 SoftwareDataBase.db 位于其中</param>
    public static IServiceCollection AddAppServices(this IServiceCollection services, string baseDirectory)
    {
        services.AddLogging();
        services.AddSqliteBusinessServices(Path.Combine(baseDirectory, "SoftwareDataBase.db"));

        // Office 转换（Word / WPS）
        services.AddSingleton<OfficeEngineFactory>();
        services.AddSingleton<IDocxToHtmlConverter, DocxToHtmlConverter>();
        services.AddSingleton<IDocToDocxConverter, DocToDocxConverter>();
        services.AddSingleton<IDocMigrationConverter, DocMigrationConverter>();
        services.AddSingleton<IDocxToPdfConverter, DocxToPdfConverter>();

        return services;
    }
}
