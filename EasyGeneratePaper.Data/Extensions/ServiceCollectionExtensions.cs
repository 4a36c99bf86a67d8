/*
 * Registers the data layer as singletons: one snowflake generator, one SqlSugar client built from
 * the options, and the generic, user and question repositories. All of them share that one client.
 */
using EasyGeneratePaper.Data.Configuration;
using EasyGeneratePaper.Data.Ids;
using EasyGeneratePaper.Data.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace EasyGeneratePaper.Data.Extensions;

/// <summary>
/// 依赖注入扩展方法
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 注册数据访问层相关服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="options">数据库连接选项</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddDataAccess(this IServiceCollection services, DatabaseOptions options)
    {
        // 雪花ID生成器（单例，进程内唯一）
        var idGenerator = new SnowflakeIdGenerator();
        // The same instance is registered in the container and passed to DatabaseFactory, so both
        // draw ids from one generator.
        services.AddSingleton<ISnowflakeIdGenerator>(idGenerator);

        services.AddSingleton<ISqlSugarClient>(_ =>
            DatabaseFactory.CreateScope(options, idGenerator));

        // This is an open generic registration, so any IRepository<T> resolves to Repository<T>.
        // The container fills its optional generator parameter with the registered one.
        services.AddSingleton(typeof(IRepository<>), typeof(Repository<>));
        services.AddSingleton<IUserRepository, UserRepository>();
        services.AddSingleton<IQuestionRepository, QuestionRepository>();

        return services;
    }
}
